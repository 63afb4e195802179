using System;
using System.Collections.Generic;
using System.Text;
using Vellevan.Core;

namespace Vellevan.Tests.Core;

public class JsonTests
{
    [Fact]
    public void ReadsBackWhatItWrites()
    {
        var text = new StringBuilder("{\"name\":");
        Json.Quote(text, "a \"quoted\"\\ line\n\twith\u0001 é");
        text.Append(",\"bytes\":").Append(Json.Number(1234567890123L)).Append(",\"list\":[1.5,-2e3,true,false,null,{}]}");

        var read = Assert.IsType<Dictionary<string, object>>(Json.Parse(text.ToString()));
        Assert.Equal("a \"quoted\"\\ line\n\twith\u0001 é", read["name"]);
        Assert.True(Json.Whole(read["bytes"], out long bytes));
        Assert.Equal(1234567890123L, bytes);
        var list = Assert.IsType<List<object>>(read["list"]);
        Assert.Equal(new object[] { 1.5, -2000.0, true, false, null }, list.GetRange(0, 5));
        Assert.Empty(Assert.IsType<Dictionary<string, object>>(list[5]));
        Assert.False(Json.Whole(list[0], out _));
        Assert.Equal("\"x\\\"y\"", Json.Quote("x\"y"));
    }

    [Theory]
    [InlineData("")]
    [InlineData("{")]
    [InlineData("[1,]")]
    [InlineData("{\"a\" 1}")]
    [InlineData("{'a':1}")]
    [InlineData("01")]
    [InlineData("1 2")]
    [InlineData("tru")]
    [InlineData("\"open")]
    [InlineData("\"bad \\q escape\"")]
    public void RefusesBadText(string text)
    {
        Assert.Throws<FormatException>(() => Json.Parse(text));
    }
}

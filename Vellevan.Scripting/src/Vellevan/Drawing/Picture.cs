namespace Vellevan.Drawing;

/// <summary>A picture of Width×Height pixels, four bytes each (red, green, blue, alpha), top row first.</summary>
public sealed class Picture
{
	public readonly int Width, Height;
	public readonly byte[] Rgba;

	public Picture(int width, int height)
	{
		Width=width; Height=height; Rgba=new byte[width*height*4];
	}

	/// <summary>Whether any pixel is less than fully covered.</summary>
	public bool HasAlpha()
	{
		for(int i=3;i<Rgba.Length;i+=4) if(Rgba[i]!=255) return true;
		return false;
	}
}

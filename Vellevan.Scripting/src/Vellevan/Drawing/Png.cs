/*
 * Turns a Picture into PNG bytes and back. Encode writes RGB when every alpha byte is 255 and RGBA
 * otherwise, Paeth-filters and zlib-packs the rows, then frames each chunk with its length, type,
 * body and CRC. Decode calls Header first, gathers the PLTE, tRNS and IDAT chunks, unpacks and
 * unfilters the rows, and widens every pixel to four bytes. DrawnFrom walks the same chunk layout
 * to find the tEXt chunk that Encode writes under PrintKey.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace Vellevan.Drawing;

/// <summary>PNG files of 8 bits a channel: written as RGB or RGBA, read in every colour type; a drawing's print kept in a text chunk.</summary>
public static class Png
{
	private static readonly byte[] Signature={0x89,0x50,0x4E,0x47,0x0D,0x0A,0x1A,0x0A};
	private const string PrintKey="drawn-from";
	private static readonly uint[] crcs=Crcs();

	private static uint[] Crcs()
	{
		var t=new uint[256];
		// Each entry is the remainder of one byte value after eight shift steps; Chunk folds every
		// byte of a chunk's type and body through this table.
		for(uint n=0;n<256;n++) { uint c=n; for(int k=0;k<8;k++) c=(c&1)!=0?0xEDB88320^(c>>1):c>>1; t[n]=c; }
		return t;
	}

	/// <summary>
	/// Reads a signed big-endian int, so a length with its top bit set comes out negative, which
	/// both chunk walks reject.
	/// </summary>
	private static int Be(byte[] d, int i) => d[i]<<24 | d[i+1]<<16 | d[i+2]<<8 | d[i+3];

	/// <summary>The picture as PNG bytes; print, when given, is kept in a text chunk for <see cref="DrawnFrom"/>.</summary>
	public static byte[] Encode(Picture p, string print=null)
	{
		bool alpha=p.HasAlpha(); int ch=alpha?4:3, stride=p.Width*ch;
		var raw=new MemoryStream();
		// The stream is left open so that raw can still be read after disposing z, which flushes
		// the last compressed block.
		using(var z=new ZLibStream(raw,CompressionLevel.Optimal,true))
		{
			// Each row is written with the Paeth filter over the row above.
			var row=new byte[stride+1]; var prev=new byte[stride]; var cur=new byte[stride];
			for(int y=0;y<p.Height;y++)
			{
				for(int x=0;x<p.Width;x++) for(int c=0;c<ch;c++) cur[x*ch+c]=p.Rgba[(y*p.Width+x)*4+c];
				row[0]=4;
				// Byte arithmetic wraps modulo 256, and on the first pixel and first row the
				// missing neighbours are 0. For example, cur 10 with a=200, b=c=0 gives p=200, so
				// Paeth picks a and the stored byte is (10-200)&255=66; Decode adds 200 back and
				// gets 266&255=10.
				for(int i=0;i<stride;i++) row[i+1]=(byte)(cur[i]-Paeth(i>=ch?cur[i-ch]:0,prev[i],i>=ch?prev[i-ch]:0));
				z.Write(row);
				(prev,cur)=(cur,prev);
			}
		}
		var o=new MemoryStream();
		o.Write(Signature);
		void Chunk(string kind, byte[] body)
		{
			var all=new byte[body.Length+4];
			Encoding.ASCII.GetBytes(kind,0,4,all,0); body.CopyTo(all,4);
			o.Write(BigEndian(body.Length)); o.Write(all);
			// The CRC covers the type and body, not the length.
			uint c=0xFFFFFFFF; foreach(byte b in all) c=crcs[(c^b)&0xFF]^(c>>8);
			o.Write(BigEndian((int)~c));
		}
		byte[] head=new byte[13];
		BigEndian(p.Width).CopyTo(head,0); BigEndian(p.Height).CopyTo(head,4);
		// Bit depth 8 and colour type 6 (RGBA) or 2 (RGB); compression, filter and interlace stay
		// 0.
		head[8]=8; head[9]=(byte)(alpha?6:2);
		Chunk("IHDR",head);
		if(print!=null) Chunk("tEXt",Encoding.Latin1.GetBytes(PrintKey+"\0"+print));
		Chunk("IDAT",raw.ToArray());
		Chunk("IEND",Array.Empty<byte>());
		return o.ToArray();
	}

	private static byte[] BigEndian(int v) => new[]{(byte)(v>>24),(byte)(v>>16),(byte)(v>>8),(byte)v};

	private static int Paeth(int a, int b, int c)
	{
		int p=a+b-c, pa=Math.Abs(p-a), pb=Math.Abs(p-b), pc=Math.Abs(p-c);
		return pa<=pb && pa<=pc ? a : pb<=pc ? b : c;
	}

	/// <summary>Whether the bytes begin a PNG this reads: its size from the header, or why not. The first 33 bytes are enough.</summary>
	public static bool Header(byte[] d, out int width, out int height, out string why)
	{
		width=height=0; why=null;
		// 33 bytes are the 8-byte signature plus the 4-byte length, 4-byte type, 13-byte IHDR body
		// and 4-byte CRC. Width sits at 16, height at 20, depth at 24, colour type at 25 and
		// interlace at 28.
		if(d==null || d.Length<33 || !d.AsSpan(0,8).SequenceEqual(Signature) || Encoding.ASCII.GetString(d,12,4)!="IHDR")
			why="it is not a PNG picture";
		else if(Be(d,16)<=0 || Be(d,20)<=0 || Be(d,16)>16384 || Be(d,20)>16384)
			why="its header gives a size of "+(uint)Be(d,16)+" x "+(uint)Be(d,20)+" pixels";
		else if(d[24]!=8 || d[25] is not (0 or 2 or 3 or 4 or 6))
			why="it has "+d[24]+" bits a channel (colour type "+d[25]+"); save it with 8 bits a channel";
		else if(d[28]!=0)
			why="it is interlaced; save it without interlacing";
		if(why!=null) return false;
		width=Be(d,16); height=Be(d,20);
		return true;
	}

	/// <summary>The pixels of PNG bytes; FormatException when they are not a picture this reads.</summary>
	public static Picture Decode(byte[] d)
	{
		if(!Header(d,out int w,out int h,out string why)) throw new FormatException(why);
		// Channels per colour type: grey 1, RGB 3, palette index 1, grey with alpha 2, RGBA 4.
		int type=d[25], ch=type switch{0=>1,2=>3,3=>1,4=>2,_=>4}, stride=w*ch;
		byte[] palette=Array.Empty<byte>(), clear=Array.Empty<byte>();
		var packed=new MemoryStream();
		for(int i=8;i+12<=d.Length;)
		{
			int n=Be(d,i); string kind=Encoding.ASCII.GetString(d,i+4,4);
			// A chunk takes 12 bytes plus its body, so n must fit before the end of d.
			if(n<0 || i+12+n>d.Length) throw new FormatException("its "+kind+" chunk runs past the end of the file");
			if(kind=="PLTE") palette=d[(i+8)..(i+8+n)];
			else if(kind=="tRNS") clear=d[(i+8)..(i+8+n)];
			else if(kind=="IDAT") packed.Write(d,i+8,n);
			else if(kind=="IEND") break;
			i+=12+n;
		}
		// One filter byte leads each row; ReadExactly throws EndOfStreamException when the data
		// unpacks to fewer bytes.
		var raw=new byte[(long)h*(stride+1)];
		try
		{
			packed.Position=0;
			using var z=new ZLibStream(packed,CompressionMode.Decompress);
			z.ReadExactly(raw);
		}
		catch(Exception e) when(e is InvalidDataException || e is EndOfStreamException) { throw new FormatException("its pixels cannot be unpacked: "+e.Message); }
		var rows=new byte[h*stride];
		for(int y=0;y<h;y++)
		{
			int f=raw[y*(stride+1)], src=y*(stride+1)+1, at=y*stride;
			if(f>4) throw new FormatException("row "+y+" has an unknown filter "+f);
			for(int x=0;x<stride;x++)
			{
				// a, b and c come from rows already unfiltered, and are 0 past the left or top
				// edge.
				int a=x>=ch?rows[at+x-ch]:0, b=y>0?rows[at-stride+x]:0, c=x>=ch && y>0?rows[at-stride+x-ch]:0;
				rows[at+x]=(byte)(raw[src+x]+f switch{1=>a,2=>b,3=>(a+b)/2,4=>Paeth(a,b,c),_=>0});
			}
		}
		var p=new Picture(w,h);
		for(int i=0;i<w*h;i++)
		{
			// k is the index's offset into the three-byte palette entries; a tRNS entry gives that
			// index's alpha, and an index past tRNS is opaque.
			int s=i*ch, o=i*4, k=rows[s]*3;
			if(type==3 && k+2>=palette.Length) throw new FormatException("a pixel names colour "+rows[s]+", past its palette");
			(p.Rgba[o],p.Rgba[o+1],p.Rgba[o+2],p.Rgba[o+3])=type switch
			{
				0=>(rows[s],rows[s],rows[s],(byte)255),
				2=>(rows[s],rows[s+1],rows[s+2],(byte)255),
				3=>(palette[k],palette[k+1],palette[k+2],rows[s]<clear.Length?clear[rows[s]]:(byte)255),
				4=>(rows[s],rows[s],rows[s],rows[s+1]),
				_=>(rows[s],rows[s+1],rows[s+2],rows[s+3]),
			};
		}
		return p;
	}

	/// <summary>The print a drawing was made from, kept by <see cref="Encode"/>; null when the file keeps none.</summary>
	public static string DrawnFrom(byte[] d)
	{
		// Anything that is not a well-formed PNG gives null rather than an exception.
		if(d==null || d.Length<8 || !d.AsSpan(0,8).SequenceEqual(Signature)) return null;
		for(int i=8;i+12<=d.Length;)
		{
			int n=Be(d,i); string kind=Encoding.ASCII.GetString(d,i+4,4);
			if(n<0 || i+12+n>d.Length || kind=="IEND") return null;
			if(kind=="tEXt")
			{
				string text=Encoding.Latin1.GetString(d,i+8,n);
				if(text.StartsWith(PrintKey+"\0",StringComparison.Ordinal)) return text[(PrintKey.Length+1)..];
			}
			i+=12+n;
		}
		return null;
	}
}

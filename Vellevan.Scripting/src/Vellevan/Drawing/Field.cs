using System;

namespace Vellevan.Drawing;

/// <summary>A square N×N of values, mostly 0 to 1, row by row: what a drawing's generators make and its paint reads.
/// Generators wrap round their edges, so a picture made of them tiles.</summary>
public sealed class Field
{
	public readonly int N;
	public readonly float[] V;

	public Field(int n)
	{
		N=n; V=new float[n*n];
	}

	public Field(int n, float value) : this(n) => Array.Fill(V,value);

	/// <summary>0 below a, 1 above b, a smooth S between; a step at a when a equals b.</summary>
	public static float Smoothstep(float a, float b, float x)
	{
		if(a==b) return x<a?0:1;
		float t=Math.Clamp((x-a)/(b-a),0f,1f);
		return t*t*(3-2*t);
	}

	/// <summary>A value from 0 to 1 for a lattice point and a seed, the same on every run.</summary>
	private static float Hash(int x, int y, int seed)
	{
		uint h=(uint)x*0x8DA6B343u ^ (uint)y*0xD8163841u ^ (uint)seed*0xCB1AB31Fu;
		h^=h>>15; h*=0x2C1B3C6Du; h^=h>>12; h*=0x297A2D39u; h^=h>>15;
		return (h&0xFFFFFF)/16777216f;
	}

	private static int Wrap(int i, int n) => (i%n+n)%n;

	/// <summary>A field whose value at each pixel centre (u,v), 0..1 across and down, is at(u,v).</summary>
	private static Field Make(int n, Func<double,double,float> at)
	{
		var f=new Field(n);
		for(int y=0;y<n;y++) for(int x=0;x<n;x++) f.V[y*n+x]=at((x+0.5)/n,(y+0.5)/n);
		return f;
	}

	/// <summary>The value at pixel (x,y); 0 outside the field.</summary>
	public float At(int x, int y) => x>=0 && y>=0 && x<N && y<N ? V[y*N+x] : 0;

	/// <summary>The value at (u,v), 0..1 across and down, blended between pixels and wrapping round the edges.</summary>
	public float Sample(double u, double v)
	{
		double x=u*N-0.5, y=v*N-0.5;
		int x0=(int)Math.Floor(x), y0=(int)Math.Floor(y);
		float fx=(float)(x-x0), fy=(float)(y-y0);
		float P(int px, int py) => V[Wrap(py,N)*N+Wrap(px,N)];
		float top=P(x0,y0)+(P(x0+1,y0)-P(x0,y0))*fx, bottom=P(x0,y0+1)+(P(x0+1,y0+1)-P(x0,y0+1))*fx;
		return top+(bottom-top)*fy;
	}

	/// <summary>Smooth value noise: octaves layers, the first scale cells across, each twice as fine and gain times as strong as the last.</summary>
	public static Field Noise(int n, int scale, int octaves, double gain, int seed)
	{
		var f=new Field(n); float total=0, amp=1;
		for(int o=0;o<octaves;o++,amp*=(float)gain)
		{
			int cells=scale<<o; total+=amp;
			for(int y=0;y<n;y++) for(int x=0;x<n;x++)
			{
				double gx=(x+0.5)/n*cells, gy=(y+0.5)/n*cells;
				int x0=(int)gx, y0=(int)gy, x1=(x0+1)%cells, y1=(y0+1)%cells;
				float fx=Smoothstep(0,1,(float)(gx-x0)), fy=Smoothstep(0,1,(float)(gy-y0));
				float top=Hash(x0,y0,seed+o)+(Hash(x1,y0,seed+o)-Hash(x0,y0,seed+o))*fx;
				float bottom=Hash(x0,y1,seed+o)+(Hash(x1,y1,seed+o)-Hash(x0,y1,seed+o))*fx;
				f.V[y*n+x]+=amp*(top+(bottom-top)*fy);
			}
		}
		for(int i=0;i<f.V.Length;i++) f.V[i]/=total;
		return f;
	}

	/// <summary>count×count cells round points jittered from their middles: the distance to the nearest point, how far
	/// the second nearest is beyond it (0 on an edge), both in cells, and each cell's own value.</summary>
	public static (Field dist, Field edge, Field id) Cells(int n, int count, double jitter, int seed)
	{
		Field dist=new Field(n), edge=new Field(n), id=new Field(n);
		for(int y=0;y<n;y++) for(int x=0;x<n;x++)
		{
			double gx=(x+0.5)/n*count, gy=(y+0.5)/n*count;
			double first=double.MaxValue, second=double.MaxValue; int nearest=0;
			for(int cy=(int)gy-2;cy<=(int)gy+2;cy++) for(int cx=(int)gx-2;cx<=(int)gx+2;cx++)
			{
				int wx=Wrap(cx,count), wy=Wrap(cy,count);
				double px=cx+0.5+(Hash(wx,wy,seed)-0.5)*jitter-gx, py=cy+0.5+(Hash(wx,wy,seed+1)-0.5)*jitter-gy, d=Math.Sqrt(px*px+py*py);
				if(d<first) { second=first; first=d; nearest=wy*count+wx; }
				else if(d<second) second=d;
			}
			int i=y*n+x;
			dist.V[i]=(float)first; edge.V[i]=(float)(second-first); id.V[i]=Hash(nearest,0,seed+2);
		}
		return (dist,edge,id);
	}

	/// <summary>A wall of rows×columns bricks, each row moved shift of a brick along from the one above, gap (a share of
	/// the side) between them, soft at their edges: the bricks as 1, each brick's value, and where a pixel is along and
	/// across its brick, 0 to 1.</summary>
	public static (Field mask, Field id, Field along, Field thickness) Bricks(int n, int rows, int columns, double shift, double gap, double soft, int seed)
	{
		Field mask=new Field(n), id=new Field(n), along=new Field(n), thickness=new Field(n);
		for(int y=0;y<n;y++) for(int x=0;x<n;x++)
		{
			double gy=(y+0.5)/n*rows; int r=(int)gy; double fv=gy-r;
			double gx=(x+0.5)/n*columns+r*shift; int c=(int)Math.Floor(gx); double fu=gx-c;
			int i=y*n+x;
			mask.V[i]=Smoothstep((float)(gap/2),(float)(gap/2+soft),(float)Math.Min(Math.Min(fu,1-fu)/columns,Math.Min(fv,1-fv)/rows));
			id.V[i]=Hash(Wrap(c,columns),r,seed); along.V[i]=(float)fu; thickness.V[i]=(float)fv;
		}
		return (mask,id,along,thickness);
	}

	/// <summary>count rows of planks, each row cut into lengths planks at its own place: the planks as 1 with gap between
	/// them, each plank's value, and where a pixel is along its plank.</summary>
	public static (Field mask, Field id, Field along) Planks(int n, int count, int lengths, double gap, double soft, int seed)
	{
		Field mask=new Field(n), id=new Field(n), along=new Field(n);
		for(int y=0;y<n;y++) for(int x=0;x<n;x++)
		{
			double gy=(y+0.5)/n*count; int r=(int)gy; double fv=gy-r;
			double gx=(x+0.5)/n*lengths+Hash(r,0,seed); int c=(int)gx; double fu=gx-c;
			int i=y*n+x;
			mask.V[i]=Smoothstep((float)(gap/2),(float)(gap/2+soft),(float)Math.Min(Math.Min(fu,1-fu)/lengths,Math.Min(fv,1-fv)/count));
			id.V[i]=Hash(c%lengths,r,seed+1); along.V[i]=(float)fu;
		}
		return (mask,id,along);
	}

	/// <summary>count bands of 1 down the field with 0 between, their edges blended over soft of a band's period.</summary>
	public static Field Stripes(int n, int count, double soft)
		=> Make(n,(u,v) => { double t=v*count%1; return Smoothstep((float)(0.5-2*soft),(float)(0.5+2*soft),(float)(1-Math.Abs(2*t-1))); });

	/// <summary>count×count squares, 0 and 1 by turns.</summary>
	public static Field Checker(int n, int count) => Make(n,(u,v) => ((int)(u*count)+(int)(v*count))%2);

	/// <summary>count rings out from the middle to the side's middle, wobbled by smooth noise.</summary>
	public static Field Rings(int n, double count, double wobble, int seed)
	{
		var shift=Noise(n,4,2,0.5,seed);
		return Make(n,(u,v) =>
		{
			double t=Math.Sqrt((u-0.5)*(u-0.5)+(v-0.5)*(v-0.5))*2*count+(shift.Sample(u,v)-0.5)*2*wobble;
			return (float)(0.5-0.5*Math.Cos(2*Math.PI*t));
		});
	}

	/// <summary>0 to 1: "down" top to bottom, "across" left to right, "out" the middle to the corners.</summary>
	public static Field Slope(int n, string way)
		=> Make(n,(u,v) => (float)(way=="down" ? v : way=="across" ? u : Math.Sqrt(((u-0.5)*(u-0.5)+(v-0.5)*(v-0.5))*2)));

	/// <summary>A random value for each clump×clump block of pixels.</summary>
	public static Field Grain(int n, int seed, int clump)
	{
		var f=new Field(n);
		for(int y=0;y<n;y++) for(int x=0;x<n;x++) f.V[y*n+x]=Hash(x/clump,y/clump,seed);
		return f;
	}

	public Field Map(Func<float,float> g)
	{
		var f=new Field(N);
		for(int i=0;i<V.Length;i++) f.V[i]=g(V[i]);
		return f;
	}

	/// <summary>Each pixel of this and another field of the same size, joined by g.</summary>
	public Field With(Field other, Func<float,float,float> g)
	{
		var f=new Field(N);
		for(int i=0;i<V.Length;i++) f.V[i]=g(V[i],other.V[i]);
		return f;
	}

	/// <summary>Each pixel the mean of those within radius (a share of the side) across and down, wrapping round the edges.</summary>
	public Field Blur(double radius)
	{
		int r=(int)Math.Round(radius*N);
		if(r<1) return Map(v => v);
		var across=new Field(N); var f=new Field(N);
		// A running sum over 2r+1 pixels, first along each row, then down each column.
		void Pass(float[] from, float[] to, int step, int line)
		{
			for(int l=0;l<N;l++)
			{
				int start=l*line; float sum=0;
				for(int k=-r;k<=r;k++) sum+=from[start+Wrap(k,N)*step];
				for(int k=0;k<N;k++)
				{
					to[start+k*step]=sum/(2*r+1);
					sum+=from[start+Wrap(k+r+1,N)*step]-from[start+Wrap(k-r,N)*step];
				}
			}
		}
		Pass(V,across.V,1,N); Pass(across.V,f.V,N,1);
		return f;
	}

	/// <summary>Each pixel read from elsewhere, moved by up to amount of the side as by runs from 0 to 1.</summary>
	public Field Warp(Field by, double amount)
		=> Make(N,(u,v) => Sample(u+(by.Sample(u,v)-0.5)*2*amount,v+(by.Sample(v,u)-0.5)*2*amount));

	/// <summary>The field turned a quarter clockwise.</summary>
	public Field Turn()
	{
		var f=new Field(N);
		for(int y=0;y<N;y++) for(int x=0;x<N;x++) f.V[y*N+x]=V[(N-1-x)*N+y];
		return f;
	}

	public Field Smooth(float from, float to) => Map(v => Smoothstep(from,to,v));

	/// <summary>lo becomes 0 and hi 1, the rest stretched between and clamped.</summary>
	public Field Levels(float lo, float hi) => Map(v => hi==lo ? (v<lo?0:1) : Math.Clamp((v-lo)/(hi-lo),0f,1f));

	/// <summary>The field shown across times along and down times down.</summary>
	public Field Repeat(double across, double down) => Make(N,(u,v) => Sample(u*across,v*down));
}

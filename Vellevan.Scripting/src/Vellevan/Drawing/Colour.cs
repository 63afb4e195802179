using System;
using System.Collections.Generic;

namespace Vellevan.Drawing;

/// <summary>
/// A colour with channels from 0 to 1, read from text as '#rgb', '#rrggbb' or '#rrggbbaa'.
/// </summary>
public struct Rgba
{
	public float R, G, B, A;

	public Rgba(float r, float g, float b, float a = 1f)
	{
		R = r; G = g; B = b; A = a;
	}

	/// <summary>Parse a colour word: '#rgb', '#rrggbb' or '#rrggbbaa', alpha 255 when omitted. False
	/// when the text is not a colour at all, so a compiler can say so at the word's own place.</summary>
	public static bool Parse(string text, out Rgba c)
	{
		c = default;
		if(string.IsNullOrEmpty(text) || text[0]!='#') return false;
		string h=text[1..];
		if(h.Length==3) h=string.Concat(h[0],h[0],h[1],h[1],h[2],h[2]);
		if(h.Length!=6 && h.Length!=8) return false;
		int[] v=new int[4]; v[3]=255;
		for(int i=0;i<h.Length/2;i++)
		{
			int high=Hex(h[i*2]), low=Hex(h[i*2+1]);
			if(high<0 || low<0) return false;
			v[i]=high*16+low;
		}
		c=new Rgba(v[0]/255f,v[1]/255f,v[2]/255f,v[3]/255f);
		return true;
	}

	private static int Hex(char ch)
		=> ch is>='0' and <='9' ? ch-'0'
		 : ch is>='a' and <='f' ? ch-'a'+10
		 : ch is>='A' and <='F' ? ch-'A'+10
		 : -1;

	/// <summary>Blend two colours by t.</summary>
	public static Rgba Mix(Rgba a, Rgba b, float t)
		=> new Rgba(a.R+(b.R-a.R)*t, a.G+(b.G-a.G)*t, a.B+(b.B-a.B)*t, a.A+(b.A-a.A)*t);
}

/// <summary>One square picture of N×N pixels, with optional height, shine and metal maps.</summary>
public sealed class Canvas
{
	public readonly int N;
	private readonly float[] r,g,b,a;

	/// <summary>How many units span the width of the window.</summary>
	public double Grid;

	/// <summary>The window this Canvas paints into: the whole picture until <see cref="Window"/> narrows it.</summary>
	private int wx, wy, ww, wh;
	private bool windowed;

	public Canvas(int n)
	{
		// Grid starts at one unit per pixel over the whole picture.
		N=n; Grid=n; ww=wh=n;
		r=new float[n*n];
		g=new float[n*n];
		b=new float[n*n];
		a=new float[n*n];
	}

	/// <summary>Whether any height, shine or metal map has been laid.</summary>
	public bool HasRelief => ground is not null || lift is not null || shine is not null || metal is not null;

	/// <summary>Whether any height map has been laid.</summary>
	public bool HasHeights => ground is not null || lift is not null;

	/// <summary>Restrict painting to w×h pixels at (x,y), clamped into the picture, with across units
	/// spanning the window's width.</summary>
	public void Window(int x, int y, int w, int h, double across)
	{
		wx=Math.Clamp(x,0,N-1); wy=Math.Clamp(y,0,N-1);
		// Width and height are at least 1 and never run past the picture's edge.
		ww=Math.Clamp(w,1,N-wx); wh=Math.Clamp(h,1,N-wy);
		windowed=true; Grid=across;
	}

	/// <summary>Paint the whole picture again, with grid units across it.</summary>
	public void Whole(double grid)
	{
		wx=wy=0; ww=wh=N; windowed=false; Grid=grid;
	}

	/// <summary>The pixels one unit of the window spans.</summary>
	private double K => ww/Grid;

	/// <summary>Whether index i (y*N+x) lies in the current window; the paint passes below write only there.</summary>
	private bool In(int i)
	{
		if(!windowed) return true;
		int x=i%N, y=i/N;
		return x>=wx && x<wx+ww && y>=wy && y<wy+wh;
	}

	/// <summary>
	/// Clear fills only the current window.
	/// </summary>
	public void Clear() => Fill(new Rgba(0,0,0,0));

	public void Fill(Rgba c)
	{
		for(int y=wy;y<wy+wh;y++)
		{
			for(int x=wx;x<wx+ww;x++)
			{
				int i=y*N+x;
				r[i]=c.R; g[i]=c.G; b[i]=c.B; a[i]=c.A;
			}
		}
	}

	/// <summary>Composite one colour over a pixel at a coverage; the blend every layer below uses.</summary>
	private void Lay(int i, Rgba c, float cover)
	{
		float sa=c.A*cover;
		if(sa<=0f) return;
		// Source-over compositing with straight colour: out alpha is sa+da(1-sa), and the colour
		// is the alpha-weighted sum divided by it, so a fully clear pixel takes the new colour
		// exactly.
		float da=a[i]; float oa=sa+da*(1-sa);
		// Both alphas zero leaves the pixel untouched rather than dividing by zero.
		if(oa<=0f) return;
		r[i]=(c.R*sa+r[i]*da*(1-sa))/oa;
		g[i]=(c.G*sa+g[i]*da*(1-sa))/oa;
		b[i]=(c.B*sa+b[i]*da*(1-sa))/oa;
		a[i]=oa;
	}

	/// <summary>Paint a fill, optionally wherever a field is white.</summary>
	public void Paint(Rgba c, Field mask=null)
	{
		for(int i=0;i<r.Length;i++) if(In(i)) Lay(i,c,mask is null?1f:Math.Clamp(mask.V[i],0f,1f));
	}

	/// <summary>A ramp of colours along a field, through the same mask.</summary>
	public void Ramp(Field f, IReadOnlyList<Rgba> colours, Field mask=null)
	{
		for(int i=0;i<r.Length;i++)
		{
			if(!In(i)) continue;
			float t=Math.Clamp(f.V[i],0f,1f)*(colours.Count-1);
			// Capping k at Count-2 keeps k+1 in range when t reaches the last stop; with three
			// colours and f=1, t=2, k=1 and the mix is colours[1]→colours[2] at 1.
			int k=Math.Min(colours.Count-2,(int)t);
			// A single colour has no pair to blend, and k would be -1, so it is used as is.
			Rgba c=colours.Count==1?colours[0]:Rgba.Mix(colours[k],colours[k+1],t-k);
			Lay(i,c,mask is null?1f:Math.Clamp(mask.V[i],0f,1f));
		}
	}

	/// <summary>Scale each pixel by (1+(f-0.5)×2×amount), so a field made entirely of 0.5 changes nothing.</summary>
	public void Shade(Field f, float amount)
	{
		// With amount 1, a field value of 1 doubles each channel and 0 makes it black.
		for(int i=0;i<r.Length;i++) if(In(i)) Scale(i,1f+(f.V[i]-0.5f)*2f*amount);
	}

	private void Scale(int i, float k)
	{
		r[i]=Math.Clamp(r[i]*k,0f,1f); g[i]=Math.Clamp(g[i]*k,0f,1f); b[i]=Math.Clamp(b[i]*k,0f,1f);
	}

	/// <summary>Shade every pixel by the height's slope along a light from the given direction:
	/// ×(1+(behind-ahead)×strength×8), with strength scaled by <see cref="PaintedLight"/>.</summary>
	public void Light(Field height, float strength, double degrees)
	{
		strength*=PaintedLight;
		if(strength==0f) return;
		// Y is negated because rows grow downward, so 90 degrees points up the picture.
		double rad=degrees*Math.PI/180, lx=Math.Cos(rad), ly=-Math.Sin(rad);
		// Samples step about one pixel per 256 of size, but never less than one pixel: at N=512
		// the step is 2/512, at N=128 it is 1/128.
		double k=Math.Max(1,N/256.0)/N;
		for(int y=0;y<N;y++)
		{
			for(int x=0;x<N;x++)
			{
				if(!In(y*N+x)) continue;
				double u=(x+0.5)/N, v=(y+0.5)/N;
				float ahead=height.Sample(u+lx*k,v+ly*k), behind=height.Sample(u-lx*k,v-ly*k);
				Scale(y*N+x,1f+(behind-ahead)*strength*8f);
			}
		}
	}

	/// <summary>Darken everything by amount where the mask is white.</summary>
	public void Darken(Field mask, float amount)
	{
		for(int i=0;i<r.Length;i++) if(In(i)) Scale(i,1f-Math.Clamp(mask.V[i],0f,1f)*amount);
	}

	/// <summary>Lighten toward white, where the mask is white.</summary>
	public void Lighten(Field mask, float amount)
	{
		for(int i=0;i<r.Length;i++)
		{
			if(!In(i)) continue;
			float k=Math.Clamp(mask.V[i],0f,1f)*amount;
			r[i]+=(1-r[i])*k; g[i]+=(1-g[i])*k; b[i]+=(1-b[i])*k;
		}
	}

	/// <summary>Wash toward a colour, multiply-style where the mask is white.</summary>
	public void Tint(Rgba c, float amount, Field mask=null)
	{
		for(int i=0;i<r.Length;i++)
		{
			if(!In(i)) continue;
			float k=amount*(mask is null?1f:Math.Clamp(mask.V[i],0f,1f));
			r[i]+=(r[i]*c.R-r[i])*k; g[i]+=(g[i]*c.G-g[i])*k; b[i]+=(b[i]*c.B-b[i])*k;
		}
	}

	/// <summary>Scale every colour's distance from its luminance; 1 keeps it, more saturates, 0 turns it grey.</summary>
	public void Saturate(float amount)
	{
		for(int i=0;i<r.Length;i++)
		{
			if(!In(i)) continue;
			float lum=r[i]*0.299f+g[i]*0.587f+b[i]*0.114f;
			r[i]=Math.Clamp(lum+(r[i]-lum)*amount,0f,1f); g[i]=Math.Clamp(lum+(g[i]-lum)*amount,0f,1f); b[i]=Math.Clamp(lum+(b[i]-lum)*amount,0f,1f);
		}
	}

	/// <summary>Around one, more at more and less at less as nought flattens the tonal range toward the middle.</summary>
	public void Contrast(float amount)
	{
		for(int i=0;i<r.Length;i++)
		{
			if(!In(i)) continue;
			r[i]=Math.Clamp(0.5f+(r[i]-0.5f)*amount,0f,1f); g[i]=Math.Clamp(0.5f+(g[i]-0.5f)*amount,0f,1f); b[i]=Math.Clamp(0.5f+(b[i]-0.5f)*amount,0f,1f);
		}
	}

	/// <summary>The colour scaled uniformly, in the window; 1 passes it through, below less light, above more.</summary>
	public void Brighten(float amount)
	{
		for(int i=0;i<r.Length;i++) if(In(i)) Scale(i,amount);
	}

	/// <summary>Cover one grid cell at (x,y) in colour, replacing what was there.</summary>
	public void Set(double x, double y, Rgba c)
	{
		// The small bias keeps a value like 2.9999999 from flooring a cell edge one pixel short.
		double k=K; int x0=wx+(int)Math.Floor(x*k+1e-6), y0=wy+(int)Math.Floor(y*k+1e-6);
		// Each cell covers at least one pixel even when a unit spans less than one.
		int x1=Math.Max(x0+1,wx+(int)Math.Floor((x+1)*k+1e-6));
		int y1=Math.Max(y0+1,wy+(int)Math.Floor((y+1)*k+1e-6));
		for(int py=Math.Max(wy,y0);py<Math.Min(wy+wh,y1);py++)
		for(int px=Math.Max(wx,x0);px<Math.Min(wx+ww,x1);px++)
		{
			int i=py*N+px;
			r[i]=c.R; g[i]=c.G; b[i]=c.B; a[i]=c.A;
			LayLift(i,1);
		}
	}

	/// <summary>The colour at grid point (x,y) in the window; clear when the point lies outside it.</summary>
	public Rgba Get(double x, double y)
	{
		double k=K; int x0=wx+(int)Math.Floor(x*k+1e-6), y0=wy+(int)Math.Floor(y*k+1e-6);
		// Grid points outside the window read as a default, fully clear colour.
		if(x0<wx || y0<wy || x0>=wx+ww || y0>=wy+wh) return default;
		int i=y0*N+x0;
		return new Rgba(r[i],g[i],b[i],a[i]);
	}

	/// <summary>Lay a shape within its bounds, each pixel's coverage taken from 4×4 samples inside it.</summary>
	private void Shape(double x0, double y0, double x1, double y1, Rgba c, Func<double,double,bool> inside)
	{
		// Bounds are padded by a pixel on each side so edge pixels with partial coverage are
		// sampled.
		double k=K; (int ix0,int iy0,int ix1,int iy1)=(wx+(int)Math.Floor(Math.Min(x0,x1)*k)-1,wy+(int)Math.Floor(Math.Min(y0,y1)*k)-1,wx+(int)Math.Ceiling(Math.Max(x0,x1)*k)+1,wy+(int)Math.Ceiling(Math.Max(y0,y1)*k)+1);
		for(int py=Math.Max(wy,iy0);py<=Math.Min(wy+wh-1,iy1);py++)
		for(int px=Math.Max(wx,ix0);px<=Math.Min(wx+ww-1,ix1);px++)
		{
			int n=0;
			// Samples sit at pixel quarter-centres, mapped back to window units, so coverage steps
			// by 1/16.
			for(int sy=0;sy<4;sy++) for(int sx=0;sx<4;sx++) if(inside((px-wx+(sx+0.5)/4)/k,(py-wy+(sy+0.5)/4)/k)) n++;
			if(n>0) { Lay(py*N+px,c,n/16f); LayLift(py*N+px,n/16f); }
		}
	}

	/// <summary>A rectangle between two points, its corners rounded by round units; round 0 is a plain rectangle.</summary>
	public void Rect(double x0, double y0, double x1, double y1, Rgba c, double round=0)
	{
		if(x1<x0) (x0,x1)=(x1,x0); if(y1<y0) (y0,y1)=(y1,y0);
		// The corner radius can be at most half the shorter side; beyond that the corners would
		// overlap.
		round=Math.Min(round,Math.Min(x1-x0,y1-y0)/2);
		Shape(x0,y0,x1,y1,c,delegate(double x,double y)
		{
			if(x<x0 || x>x1 || y<y0 || y>y1) return false;
			if(round<=0) return true;
			// The nearest point on the inner rectangle; a sample is in when within round of it,
			// which rounds only the corners.
			double cx=x<x0+round?x0+round:x>x1-round?x1-round:x, cy=y<y0+round?y0+round:y>y1-round?y1-round:y;
			return (x-cx)*(x-cx)+(y-cy)*(y-cy)<=round*round;
		});
	}

	/// <summary>An ellipse on a centre and two semi-axes.</summary>
	public void Ellipse(double cx, double cy, double rx, double ry, Rgba c)
	{
		// A zero or negative semi-axis draws nothing rather than dividing by zero.
		if(rx<=0 || ry<=0) return;
		Shape(cx-rx,cy-ry,cx+rx,cy+ry,c,delegate(double x,double y)
		{
			return (x-cx)*(x-cx)/(rx*rx)+(y-cy)*(y-cy)/(ry*ry)<=1;
		});
	}

	/// <summary>A circle's outline, a band width units wide centred on the radius.</summary>
	public void Ring(double cx, double cy, double radius, double width, Rgba c)
	{
		// The inner radius stops at 0, so a band wider than twice the radius is a filled disc.
		double outer=radius+width/2, inner=Math.Max(0,radius-width/2);
		Shape(cx-outer,cy-outer,cx+outer,cy+outer,c,delegate(double x,double y)
		{
			double d=(x-cx)*(x-cx)+(y-cy)*(y-cy); return d<=outer*outer && d>=inner*inner;
		});
	}

	/// <summary>A line between two points, width units across, round at its ends.</summary>
	public void Line(double x0, double y0, double x1, double y1, double width, Rgba c)
	{
		double half=width/2, dx=x1-x0, dy=y1-y0, len2=dx*dx+dy*dy;
		Shape(Math.Min(x0,x1)-half,Math.Min(y0,y1)-half,Math.Max(x0,x1)+half,Math.Max(y0,y1)+half,c,delegate(double x,double y)
		{
			// A zero-length line has t fixed at 0, drawing a round dot of the given width.
			double t=len2<=0 ? 0 : Math.Clamp(((x-x0)*dx+(y-y0)*dy)/len2,0,1);
			double px=x0+dx*t-x, py=y0+dy*t-y; return px*px+py*py<=half*half;
		});
	}

	/// <summary>A polygon through several points, first to last to first, filled by the even-odd rule.</summary>
	public void Poly(IReadOnlyList<(double x,double y)> points, Rgba c)
	{
		// Fewer than three points enclose no area.
		if(points.Count<3) return;
		double x0=double.MaxValue, y0=double.MaxValue, x1=double.MinValue, y1=double.MinValue;
		foreach(var p in points) { x0=Math.Min(x0,p.x); y0=Math.Min(y0,p.y); x1=Math.Max(x1,p.x); y1=Math.Max(y1,p.y); }
		Shape(x0,y0,x1,y1,c,delegate(double x,double y)
		{
			bool inside=false;
			for(int i=0,j=points.Count-1; i<points.Count; j=i++)
			{
				(double x2,double y2)=points[i]; (double x3,double y3)=points[j];
				// Even-odd crossing test; the half-open comparison means a vertex on the scan
				// height is counted once, and y3-y2 is never zero when it is reached.
				if((y2>y)!=(y3>y) && x<(x3-x2)*(y-y2)/(y3-y2)+x2) inside=!inside;
			}
			return inside;
		});
	}

	/// <summary>The picture's own coverage, 0..1, as a field.</summary>
	public Field Alpha()
	{
		Field f=new Field(N); Array.Copy(a,f.V,a.Length); return f;
	}

	/// <summary>
	/// Outside the window counts as clear, so outlines and bevels see the window edge as an edge.
	/// </summary>
	private float AlphaAt(int x, int y) => (x>=wx && y>=wy && x<wx+ww && y<wy+wh)?a[y*N+x]:0f;

	/// <summary>A painting's outside edge, width units round, laid under itself in c.</summary>
	public void Outline(Rgba c, double width)
	{
		// One pixel more than the width so the soft fade of the last pixel is reached.
		double k=K; int span=Math.Max(1,(int)Math.Ceiling(width*k))+1;
		float[] cover=new float[a.Length];
		for(int y=wy;y<wy+wh;y++)
		for(int x=wx;x<wx+ww;x++)
		{
			float best=0f;
			// Once a neighbour reaches full cover nothing can beat it, so the remaining rows are
			// skipped.
			for(int dy=-span;dy<=span && best<1;dy++)
			for(int dx=-span;dx<=span;dx++)
			{
				double d=Math.Sqrt(dx*dx+dy*dy);
				if(d>width*k+1) continue;
				// Cover fades from full to none over the last pixel beyond width, giving a smooth
				// edge.
				float reach=AlphaAt(x+dx,y+dy)*(float)Math.Clamp(width*k+1-d,0,1);
				if(reach>best) best=reach;
			}
			cover[y*N+x]=best;
		}
		for(int i=0;i<a.Length;i++)
		{
			// Only the uncovered share of each pixel takes the outline, so it lies under the
			// painting; a fully covered pixel is unchanged.
			float ring=cover[i]*c.A*(1-a[i]);
			if(ring<=0) continue;
			float oa=a[i]+ring;
			// With ring at most 1-a, oa stays within 1; the Min guards rounding.
			r[i]=(r[i]*a[i]+c.R*ring)/oa; g[i]=(g[i]*a[i]+c.G*ring)/oa; b[i]=(b[i]*a[i]+c.B*ring)/oa; a[i]=Math.Min(1f,oa);
		}
	}

	/// <summary>Lighten or darken each covered pixel by how its coverage changes along the diagonal, width units either side, scaled by amount.</summary>
	public void Bevel(float amount, double width)
	{
		double k=K; int d=Math.Max(1,(int)Math.Round(width*k));
		float[] grad=new float[a.Length];
		for(int y=wy;y<wy+wh;y++)
		for(int x=wx;x<wx+ww;x++)
		{
			if(a[y*N+x]<=0) continue;
			float gx=0;
			// Coverage difference along the down-right diagonal, averaged over d steps; positive
			// on an upper-left facing edge.
			for(int i=1;i<=d;i++) gx+=(AlphaAt(x+i,y+i)-AlphaAt(x-i,y-i))/d;
			grad[y*N+x]=gx;
		}
		for(int i=0;i<a.Length;i++)
		{
			float e=grad[i]*amount;
			// Positive edges move toward white and negative ones are darkened, each by at most the
			// full amount.
			if(e>0) { r[i]+=(1-r[i])*Math.Min(1f,e); g[i]+=(1-g[i])*Math.Min(1f,e); b[i]+=(1-b[i])*Math.Min(1f,e); }
			else if(e<0) Scale(i,1+Math.Max(-1f,e));
		}
	}

	/// <summary>Reflect across the window: its left half onto its right when across, its top onto its bottom when not; colour, coverage and every map the layer carries with it.</summary>
	public void Mirror(bool across)
	{
		// The maps are reflected with the colours so height, shine and metal stay under the pixels
		// they belong to; a map not yet laid is null and skipped.
		float[][] extras={ground,lift,shine,metal};
		for(int y=wy;y<wy+wh;y++)
		for(int x=wx;x<wx+ww;x++)
		{
			// Mirrored source pixel: the column reflected across the window when across, else the
			// row reflected down it; the other coordinate stays.
			int mx=across?(wx+ww-1-(x-wx)):x, my=across?y:(wy+wh-1-(y-wy));
			// Only the second half is written, from the first. With ww=5, ww-ww/2=3, so columns
			// 0..2 stay and 3..4 take columns 1..0; an odd middle column keeps itself.
			if((across?(x-wx)<ww-ww/2:(y-wy)<wh-wh/2)) continue;
			int i=y*N+x, m=my*N+mx;
			r[i]=r[m]; g[i]=g[m]; b[i]=b[m]; a[i]=a[m];
			foreach(float[] e in extras) if(e is not null) e[i]=e[m];
		}
	}

	/// <summary>Draw another picture stretched into a rectangle, that picture's own transparency read.</summary>
	public void Stamp(Picture p, double x0, double y0, double x1, double y1)
	{
		double k=K;
		int px0=Math.Max(wx,wx+(int)Math.Floor(x0*k)),py0=Math.Max(wy,wy+(int)Math.Floor(y0*k));
		int px1=Math.Min(wx+ww,wx+(int)Math.Ceiling(x1*k)),py1=Math.Min(wy+wh,wy+(int)Math.Ceiling(y1*k));
		double w=(x1-x0)*k,h=(y1-y0)*k;
		// A rectangle with no width or height draws nothing.
		if(w<=0 || h<=0) return;
		for(int py=py0;py<py1;py++)
		for(int px=px0;px<px1;px++)
		{
			double p_=(px-wx+0.5-x0*k)/w, q=(py-wy+0.5-y0*k)/h;
			// Pixels outside the stretched rectangle but inside the rounded bounds are skipped.
			if(p_<0 || q<0 || p_>=1 || q>=1) continue;
			// The Min keeps p_ just under 1 from indexing past the last column or row.
			int pu=Math.Min(p.Width-1,(int)(p_*p.Width)), pv=Math.Min(p.Height-1,(int)(q*p.Height));
			int s=(pv*p.Width+pu)*4;
			Lay(py*N+px,new Rgba(p.Rgba[s]/255f,p.Rgba[s+1]/255f,p.Rgba[s+2]/255f,p.Rgba[s+3]/255f),1);
		}
	}

	/// <summary>Remove coverage where the mask is white.</summary>
	public void Cut(Field mask)
	{
		for(int i=0;i<a.Length;i++) if(In(i)) a[i]*=1f-Math.Clamp(mask.V[i],0f,1f);
	}

	/// <summary>The height maps: the ground (0.5 everywhere until something is laid) and the lift laid by shapes.</summary>
	private float[] ground, lift;

	/// <summary>The shine map and the metal flag map.</summary>
	private float[] shine, metal;

	/// <summary>The lift that cells and shapes lay where they cover; 0 lays none.</summary>
	public double Raise;

	/// <summary>A factor on the strength of <see cref="Light"/>; 1 by default.</summary>
	public float PaintedLight = 1f;

	private void Heights()
	{
		// Maps are made once on first use; ground starts at the neutral 0.5 and lift at 0.
		if(ground is not null) return;
		ground=new float[r.Length]; for(int i=0;i<ground.Length;i++) ground[i]=0.5f;
		lift=new float[r.Length];
	}

	private void LayLift(int i, float cover)
	{
		if(Raise==0) return;
		Heights();
		// Lift moves toward Raise by the coverage, so a half-covered pixel takes half the step and
		// repeated cover approaches Raise rather than adding up.
		lift[i]+=((float)Raise-lift[i])*cover;
	}

	/// <summary>Add a field, read around 0.5, to the ground heights, scaled by depth.</summary>
	public void Relief(Field form, float depth)
	{
		Heights();
		for(int i=0;i<r.Length;i++)
			if(In(i)) ground[i]+=(Math.Clamp(form.V[i],0f,1f)-0.5f)*depth;
	}

	/// <summary>The picture read as its own relief: luminance less its own blur, scaled by depth, is added to the ground heights.</summary>
	public void ReliefFromPicture(float depth)
	{
		Field lum=new Field(N);
		for(int i=0;i<r.Length;i++) lum.V[i]=r[i]*0.299f+g[i]*0.587f+b[i]*0.114f;
		Field blur=lum.Blur(0.04); Heights();
		for(int i=0;i<r.Length;i++)
			if(In(i)) ground[i]+=Math.Clamp((lum.V[i]-blur.V[i])*2,-0.5f,0.5f)*depth;
	}

	/// <summary>Lay shine (0 flat, 1 wet) over whatever is under, where the mask is white.</summary>
	public void Shine(float value, Field mask=null)
	{
		shine??=new float[r.Length];
		for(int i=0;i<r.Length;i++)
			if(In(i)) shine[i]+=(value-shine[i])*(mask is null?1:Math.Clamp(mask.V[i],0f,1f));
	}

	/// <summary>Mark metal where the mask is white.</summary>
	public void Metal(Field mask=null)
	{
		metal??=new float[r.Length];
		for(int i=0;i<r.Length;i++)
			if(In(i)) metal[i]=Math.Max(metal[i],mask is null?1:Math.Clamp(mask.V[i],0f,1f));
	}

	private static byte Byte(float v) => (byte)Math.Clamp((int)Math.Round(v*255),0,255);

	/// <summary>The height per pixel: the ground plus the blurred lift, clamped; 0.5 everywhere when none was laid.</summary>
	private float[] HeightsNow()
	{
		var h=new float[r.Length];
		// With no height laid, a flat 0.5 is returned without blurring.
		if(ground is null) { for(int i=0;i<h.Length;i++) h[i]=0.5f; return h; }
		Field lift=new Field(N); Array.Copy(this.lift,lift.V,this.lift.Length);
		// Lift is blurred by about one pixel per 256 of size, at least one pixel, to soften the
		// steps shapes leave.
		lift=lift.Blur((double)Math.Max(1,N/256)/N);
		// Heights are clamped to 0..1 so they fit one byte when exported.
		for(int i=0;i<h.Length;i++) h[i]=Math.Clamp(ground[i]+lift.V[i],0,1);
		return h;
	}

	/// <summary>The relief as pixels: R the height, G the shine, B the metal flag; null when no relief was laid.</summary>
	public Picture ReliefPicture()
	{
		if(!HasRelief) return null;
		float[] h=HeightsNow();
		var p=new Picture(N,N);
		for(int i=0;i<r.Length;i++)
		{
			p.Rgba[i*4]=Byte(h[i]);
			p.Rgba[i*4+1]=shine is null?(byte)0:Byte(shine[i]);
			// Metal is stored as on or off, split at half.
			p.Rgba[i*4+2]=metal is not null && metal[i]>=0.5f?(byte)255:(byte)0;
			p.Rgba[i*4+3]=255;
		}
		return p;
	}

	/// <summary>The height as a grey, opaque picture.</summary>
	public Picture HeightsPicture()
	{
		float[] h=HeightsNow();
		var p=new Picture(N,N);
		for(int i=0;i<r.Length;i++)
		{
			byte v=Byte(h[i]); p.Rgba[i*4]=v; p.Rgba[i*4+1]=v; p.Rgba[i*4+2]=v; p.Rgba[i*4+3]=255;
		}
		return p;
	}

	/// <summary>The painted colours and coverage as a picture.</summary>
	public Picture ToPicture()
	{
		var p=new Picture(N,N);
		for(int i=0;i<r.Length;i++)
		{
			p.Rgba[i*4]=Byte(r[i]); p.Rgba[i*4+1]=Byte(g[i]); p.Rgba[i*4+2]=Byte(b[i]); p.Rgba[i*4+3]=Byte(a[i]);
		}
		return p;
	}
}

/*
 * Renders a square Mercator world texture into a managed pixel array with SkiaSharp. It draws an
 * ocean fill, then land, lakes, borders and coastlines, then an optional Maidenhead grid and
 * country names. Build pins the array so a Skia surface writes straight into it. Paths turns map
 * rings into fill and stroke geometry, and DrawLabel places text while skipping labels that
 * collide with a shared list of reserved rectangles. The typeface is looked up once and cached in
 * a static field.
 */
using System.Linq;
using Avalonia.Media;
using HamClock.Core.Geo;
using HamClock.Core.Infrastructure;
using SkiaSharp;

namespace HamClock.App.Controls;

internal readonly record struct GlobeTextureKey(int Size,double Scaling,WorldMapStyleKind Style,bool Grid,bool Countries)
{
 /// <summary>
 /// Compares only style and toggles, ignoring Size and Scaling.
 /// </summary>
 public bool SameLook(GlobeTextureKey o)=>Style==o.Style&&Grid==o.Grid&&Countries==o.Countries;
}

internal sealed class GlobeTexture
{
 public required GlobeTextureKey Key{get;init;}
 /// <summary>
 /// Holds Size×Size pixels, row by row, in premultiplied BGRA as written by Build.
 /// </summary>
 public required uint[] Px{get;init;}
 public int Size=>Key.Size;
 /// <summary>
 /// Clamping y to ±π limits latitude to about ±85.05°, which keeps the map square.
 /// </summary>
 public const double MercMax=System.Math.PI;
 public static double Merc(double latRad)=>System.Math.Clamp(System.Math.Log(System.Math.Tan(System.Math.PI/4+latRad/2)),-MercMax,MercMax);
 /// <summary>
 /// Gives the same value as Merc from sin(lat) via 0.5·ln((1+s)/(1−s)); the guards near ±1 avoid
 /// dividing by zero.
 /// </summary>
 public static double MercOfSin(double s)
 { if(s>=0.99999999)return MercMax;if(s<=-0.99999999)return -MercMax;return System.Math.Clamp(0.5*System.Math.Log((1+s)/(1-s)),-MercMax,MercMax); }
 /// <summary>
 /// For example, 800×600 at scaling 2 gives π·1200 ≈ 3770; 400×300 at scaling 1 gives 942, which is
 /// raised to 1024.
 /// </summary>
 public static int SizeFor(double w,double h,double scaling)=>System.Math.Clamp((int)System.Math.Round(MercMax*System.Math.Min(w,h)*scaling),1024,4096);

 static SKTypeface? _face;
 public static SKTypeface Typeface()
 {
  if(_face!=null)return _face;
  try
  {
   var assets=Avalonia.Platform.AssetLoader.GetAssets(new System.Uri("avares://Avalonia.Fonts.Inter/Assets"),null).ToList();
   // Prefers plain Bold, excluding SemiBold, ExtraBold and Italic, and otherwise falls back to any
   // .ttf asset.
   var pick=assets.FirstOrDefault(u=>u.AbsolutePath.Contains("Bold",System.StringComparison.OrdinalIgnoreCase)&&!u.AbsolutePath.Contains("SemiBold",System.StringComparison.OrdinalIgnoreCase)&&!u.AbsolutePath.Contains("ExtraBold",System.StringComparison.OrdinalIgnoreCase)&&!u.AbsolutePath.Contains("Italic",System.StringComparison.OrdinalIgnoreCase))
         ??assets.FirstOrDefault(u=>u.AbsolutePath.EndsWith(".ttf",System.StringComparison.OrdinalIgnoreCase));
   if(pick!=null)
   {
    using var s=Avalonia.Platform.AssetLoader.Open(pick);
    // Loads the font from a seekable in-memory copy rather than the asset stream.
    using var ms=new System.IO.MemoryStream(); s.CopyTo(ms); ms.Position=0;
    _face=SKTypeface.FromStream(ms);
   }
  }catch(System.Exception ex){Log.Add("Tekstura globu - czcionka Inter: "+ex.Message);}
  // Also runs after a logged failure, so the method always returns a typeface.
  _face??=SKTypeface.FromFamilyName("Segoe UI",SKFontStyle.Bold)??SKTypeface.Default;
  return _face;
 }

 /// <summary>
 /// Scales the colour's own alpha, so A=200 with alpha 0.5 gives 100.
 /// </summary>
 static SKColor Sk(Color c,double alpha=1)=>new(c.R,c.G,c.B,(byte)System.Math.Round(System.Math.Clamp(alpha,0,1)*c.A));

 public static GlobeTexture Build(GlobeTextureKey key,MapData map,System.Collections.Generic.IReadOnlyList<MapLabel> labels,
                                  SKTypeface face,System.Threading.CancellationToken ct)
 {
  int t=key.Size;
  var s=WorldMapStyle.Get(key.Style);
  float X(double lon)=>(float)((lon+180)/360.0*t);
  // Mercator +π maps to row 0, so the equator (lat 0) lands at t/2.
  float Y(double lat)=>(float)((MercMax-Merc(lat*System.Math.PI/180))/(2*MercMax)*t);

  var px=new uint[t*t];
  // Pinning lets Skia write into px at t*4 bytes per row; it is freed in finally even if
  // cancelled.
  var handle=System.Runtime.InteropServices.GCHandle.Alloc(px,System.Runtime.InteropServices.GCHandleType.Pinned);
  try
  {
   using var surface=SKSurface.Create(new SKImageInfo(t,t,SKColorType.Bgra8888,SKAlphaType.Premul),handle.AddrOfPinnedObject(),t*4)!;
   var c=surface.Canvas;
   c.Clear(Sk(WorldTexture.Mix(s.OceanTop,s.OceanBottom)));

   // Textures of 2048 or more ask for map detail level 1; smaller ones ask for 0.
   var (land,landEdges)=Paths(map.GetBest(MapLayerKind.Land,t>=2048?1:0),true,X,Y);
   var (lake,lakeEdges)=Paths(map.GetBest(MapLayerKind.Lakes,t>=2048?1:0),true,X,Y);
   var (_,borders)=Paths(map.GetBest(MapLayerKind.Borders,t>=2048?1:0),false,X,Y);
   ct.ThrowIfCancellationRequested();

   // Lakes are filled over land, and coast strokes go last so they stay on top of both fills.
   using(var landFill=new SKPaint{IsAntialias=true,Style=SKPaintStyle.Fill,Color=Sk(s.Land)})
     if(land!=null)c.DrawPath(land,landFill);
   using(var lakeFill=new SKPaint{IsAntialias=true,Style=SKPaintStyle.Fill,Color=Sk(s.Lake)})
     if(lake!=null)c.DrawPath(lake,lakeFill);
   using(var borderPen=new SKPaint{IsAntialias=true,Style=SKPaintStyle.Stroke,StrokeWidth=(float)(0.9*key.Scaling),Color=Sk(s.Border,s.BorderAlpha)})
     if(borders!=null)c.DrawPath(borders,borderPen);
   using(var coast=new SKPaint{IsAntialias=true,Style=SKPaintStyle.Stroke,StrokeWidth=(float)(1.0*key.Scaling),Color=Sk(s.Coast,s.CoastAlpha)})
   {
     if(landEdges!=null)c.DrawPath(landEdges,coast);
     if(lakeEdges!=null)c.DrawPath(lakeEdges,coast);
   }
   land?.Dispose();landEdges?.Dispose();lake?.Dispose();lakeEdges?.Dispose();borders?.Dispose();
   ct.ThrowIfCancellationRequested();

   // Grid labels pass reserve=false and run while this list is empty, so only country names take
   // space here.
   var placed=new System.Collections.Generic.List<SKRect>(512);
   if(key.Grid)
   {
    using var grid=new SKPaint{IsAntialias=true,Style=SKPaintStyle.Stroke,StrokeWidth=(float)key.Scaling,Color=Sk(s.Grid,s.GridAlpha*1.15)};
    for(int lon=-180;lon<180;lon+=20)c.DrawLine(X(lon),0,X(lon),t,grid);
    for(int lat=-80;lat<=80;lat+=10)c.DrawLine(0,Y(lat),t,Y(lat),grid);
    using var gridText=new SKPaint{IsAntialias=true,Style=SKPaintStyle.Fill,Color=Sk(s.Grid,s.GridLabelAlpha)};
    // Labels sit at cell centres: latitude −75..75 in steps of 10 and longitude −170..170 in steps
    // of 20.
    for(int lat=-75;lat<=75;lat+=10)
    {
     double fs=FontScale(lat);
     using var font=Font(face,12.0*key.Scaling*fs);
     for(int lon=-170;lon<=170;lon+=20)
      DrawLabel(c,Maidenhead.FromLatLon(lat,lon,1),X(lon),Y(lat),font,gridText,null,placed,t,false);
    }
   }

   if(key.Countries)
   {
    // For example, t=2048 at scaling 1 gives log2(8) = 3.
    double zoom=System.Math.Log2(t/(256.0*key.Scaling));
    using var nameFill=new SKPaint{IsAntialias=true,Style=SKPaintStyle.Fill,Color=Sk(s.CountryLabel,s.CountryLabelAlpha)};
    using var nameHalo=new SKPaint{IsAntialias=true,Style=SKPaintStyle.Stroke,StrokeWidth=(float)(3.0*key.Scaling),StrokeJoin=SKStrokeJoin.Round,Color=Sk(s.CountryHalo,s.CountryHaloAlpha)};
    var fonts=new System.Collections.Generic.Dictionary<int,SKFont>();
    try
    {
     foreach(var lab in labels)
     {
      // Stops at the first label that is too detailed, so labels are expected to be ordered by
      // ascending MinZoom.
      if(lab.MinZoom>zoom+0.4)break;
      if(System.Math.Abs(lab.Lat)>84)continue;
      double fs=FontScale(lab.Lat);
      double size=(lab.MinZoom<=2?12:lab.MinZoom<=3?11:10)*key.Scaling*fs;
      // Quarter-point buckets share fonts; size 13.1 gives bucket 52, which is 13.0 pt.
      int bucket=(int)System.Math.Round(size*4);
      if(!fonts.TryGetValue(bucket,out var f))fonts[bucket]=f=Font(face,bucket/4.0);
      nameHalo.StrokeWidth=(float)(3.0*key.Scaling*fs);
      DrawLabel(c,lab.Name,X(lab.Lon),Y(lab.Lat),f,nameFill,nameHalo,placed,t,true);
     }
    }
    finally{foreach(var f in fonts.Values)f.Dispose();}
   }
   surface.Flush();
  }
  finally{handle.Free();}
  return new GlobeTexture{Key=key,Px=px};
 }

 /// <summary>
 /// Offsets Mercator stretch with 1/cos(lat): 60° gives 2, and the 0.33 floor caps the factor near
 /// 3.03.
 /// </summary>
 static double FontScale(double latDeg)=>1.0/System.Math.Max(0.33,System.Math.Cos(latDeg*System.Math.PI/180));

 static SKFont Font(SKTypeface face,double size)=>new(face,(float)size){Edging=SKFontEdging.Antialias,Subpixel=true};

 static void DrawLabel(SKCanvas c,string text,float x,float y,SKFont font,SKPaint fill,SKPaint? halo,
                       System.Collections.Generic.List<SKRect> placed,int t,bool reserve)
 {
  if(string.IsNullOrWhiteSpace(text))return;
  var f=font;
  SKFont? owned=null;
  try
  {
   // When a glyph is missing, the first uncovered code point picks a bold system fallback, which
   // is disposed in finally.
   if(!font.ContainsGlyphs(text))
   {
    int cp=text.EnumerateRunes().FirstOrDefault(r=>!font.ContainsGlyphs(r.ToString())).Value;
    var fb=cp!=0?SKFontManager.Default.MatchCharacter(null!,SKFontStyle.Bold,null!,cp):null;
    if(fb!=null)f=owned=new SKFont(fb,font.Size){Edging=SKFontEdging.Antialias,Subpixel=true};
   }
   float w=f.MeasureText(text);
   SKFontMetrics m=f.Metrics;
   float h=m.Descent-m.Ascent;
   var rect=new SKRect(x-w/2,y-h/2,x+w/2,y+h/2);
   var pad=rect;
   // Padding grows with size: a 12 pt font adds 5 horizontally and 2 vertically on each side.
   pad.Inflate(5f*f.Size/12,2f*f.Size/12);
   foreach(var o in placed)if(o.IntersectsWith(pad))return;
   if(reserve)placed.Add(pad);
   // Puts the baseline so the text box is centred on y.
   float baseline=y-(m.Ascent+m.Descent)/2;
   void Draw(float dx)
   {
     if(halo!=null)c.DrawText(text,x+dx,baseline,SKTextAlign.Center,f,halo);
     c.DrawText(text,x+dx,baseline,SKTextAlign.Center,f,fill);
   }
   Draw(0);
   // A label that crosses an edge is drawn again shifted by one texture width, so the join is
   // seamless.
   if(rect.Left<0)Draw(t);
   if(rect.Right>t)Draw(-t);
  }
  finally{owned?.Dispose();}
 }

 static (SKPath? polygons,SKPath? lines) Paths(MapLayer? layer,bool polygons,System.Func<double,float> x,System.Func<double,float> y)
 {
  if(layer==null)return(null,null);
  // Even-odd filling lets nested rings cut holes.
  var poly=polygons?new SKPath{FillType=SKPathFillType.EvenOdd}:null;
  var lines=new SKPath();
  foreach(var f in layer.Features)
  {
   var rings=f.Rings;var seams=f.Seams;
   for(int r=0;r<rings.Count;r++)
   {
    var ring=rings[r];
    // Rings are flat lon,lat pairs, so n counts points.
    int n=ring.Length/2;
    if(n<2)continue;
    if(poly!=null&&n>=3)
    {
     poly.MoveTo(x(ring[0]),y(ring[1]));
     for(int i=1;i<n;i++)poly.LineTo(x(ring[2*i]),y(ring[2*i+1]));
     poly.Close();
    }
    // Seam flags mark edges, from point i to i+1, that are filled but not stroked; the next drawn
    // edge starts a new subpath.
    var seam=polygons?seams[r]:null;
    // Polygon rings include the closing edge back to point 0, while line rings have n−1 open
    // edges.
    int segs=polygons?n:n-1;
    bool open=false;
    for(int s=0;s<segs;s++)
    {
     int i=s,j=(s+1)%n;
     if(seam!=null&&seam[i]){open=false;continue;}
     if(!open){lines.MoveTo(x(ring[2*i]),y(ring[2*i+1]));open=true;}
     lines.LineTo(x(ring[2*j]),y(ring[2*j+1]));
    }
   }
  }
  return(poly,lines);
 }
}

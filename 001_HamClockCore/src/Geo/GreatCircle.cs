namespace HamClock.Core.Geo;

/// <summary>
/// Wielkie koło: długość i kierunek drogi długiej oraz punkty trasy (krótkiej lub długiej) do rysowania na mapie.
/// </summary>
public static class GreatCircle
{
    /// <summary>Promień Ziemi [km] używany do opisu wielkiego koła, tak samo jak <see cref="Maidenhead"/>.</summary>
    public const double EarthRadiusKm=6371.0;
    /// <summary>Obwód południka [km] = 2πR.</summary>
    public const double CircumferenceKm=40030.173592041145;
    /// <summary>
    /// Multiplying degrees by Deg gives radians.
    /// </summary>
    const double Deg=Math.PI/180.0;

    /// <summary>Droga długa — km wokół Ziemi w przeciwną stronę [km].</summary>
    public static double LongPathKm(double lat1,double lon1,double lat2,double lon2)
        => CircumferenceKm-Maidenhead.DistanceKm(lat1,lon1,lat2,lon2);
    /// <summary>Kierunek drogi długiej — azymut drogi krótkiej obrócony o 180°.</summary>
    public static double LongPathBearingDeg(double lat1,double lon1,double lat2,double lon2)
        => (Maidenhead.BearingDeg(lat1,lon1,lat2,lon2)+180.0)%360.0;

    /// <summary>
    /// Punkty trasy po wielkim kole co ok. <paramref name="stepDeg"/> stopni, od punktu 1 do punktu 2
    /// (przy <paramref name="longPath"/> drogą długą). Długość geograficzna jest ciągła, bez skoków o 360°.
    /// </summary>
    public static List<(double lat,double lon)> Path(double lat1,double lon1,double lat2,double lon2,
                                                    bool longPath=false,double stepDeg=1.0)
    {
        var pts=new List<(double lat,double lon)>();
        // Interpolacja sferyczna na wektorach jednostkowych — bez osobliwości przy biegunach i antymerydianie.
        Vec(lat1,lon1,out double ux,out double uy,out double uz);
        Vec(lat2,lon2,out double vx,out double vy,out double vz);
        // The clamp keeps rounding error from pushing the dot product past ±1, which would make
        // Acos return NaN.
        double dot=Math.Clamp(ux*vx+uy*vy+uz*vz,-1,1);
        double sep=Math.Acos(dot);
        double wx=vx-dot*ux,wy=vy-dot*uy,wz=vz-dot*uz;   // kierunek prostopadły do u w płaszczyźnie trasy
        double wl=Math.Sqrt(wx*wx+wy*wy+wz*wz);
        // For identical or antipodal points w vanishes. The direction toward the north pole is
        // then used, so a route can still be drawn.
        if(wl<1e-9) { wx=-uz*ux; wy=-uz*uy; wz=1-uz*uz; wl=Math.Sqrt(wx*wx+wy*wy+wz*wz); }
        if(wl<1e-9) { wx=1;wy=0;wz=0;wl=1; }             // punkt początkowy jest biegunem
        wx/=wl;wy/=wl;wz/=wl;
        // A negative arc walks away from point 2, covering 2π minus the separation.
        double arc=longPath?-(2*Math.PI-sep):sep;      // droga długa: łuk w przeciwną stronę
        // The step count is rounded up, with at least 2 points. e.g. 90° at 1° steps gives 91
        // points.
        int n=Math.Max(2,(int)Math.Ceiling(Math.Abs(arc)/(stepDeg*Deg))+1);
        double lastLon=lon1;                          // poprzednia długość, do utrzymania ciągłości
        for(int i=0;i<n;i++)
        {
            double a=arc*i/(n-1);
            double cosA=Math.Cos(a),sinA=Math.Sin(a);
            double x=ux*cosA+wx*sinA,y=uy*cosA+wy*sinA,z=uz*cosA+wz*sinA;
            double lat=Math.Asin(Math.Clamp(z,-1,1))/Deg;
            double lon=Math.Atan2(y,x)/Deg;
            if(i==0) lon=lon1;                        // pierwszy punkt dokładnie w podanej długości
            else { while(lon-lastLon>180) lon-=360; while(lon-lastLon<-180) lon+=360; }
            lastLon=lon;
            pts.Add((lat,lon));
        }
        return pts;
    }

    static void Vec(double lat,double lon,out double x,out double y,out double z)
    {
        double cl=Math.Cos(lat*Deg);
        x=cl*Math.Cos(lon*Deg);
        y=cl*Math.Sin(lon*Deg);
        z=Math.Sin(lat*Deg);
    }
}

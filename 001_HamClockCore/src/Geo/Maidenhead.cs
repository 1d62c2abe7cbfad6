namespace HamClock.Core.Geo;

public static class Maidenhead
{
    const double EarthRadiusKm=6371.0;

    /// <summary>Środek pola Maidenhead w stopniach (2, 4, 6 lub 8 znaków); false dla niepoprawnego lokatora.</summary>
    public static bool TryToLatLon(string locator,out double lat,out double lon)
    {
        lat=lon=0;
        if(string.IsNullOrWhiteSpace(locator)) return false;
        var l=locator.Trim().ToUpperInvariant();
        // Only 2, 4, 6 or 8 characters are accepted.
        if(l.Length<2||l.Length%2!=0||l.Length>8) return false;
        if(l[0]<'A'||l[0]>'R'||l[1]<'A'||l[1]>'R') return false;
        // A field spans 20° of longitude by 10° of latitude, e.g. "AA" gives corner (-90, -180)
        // and centre (-85, -170).
        lon=(l[0]-'A')*20-180;
        lat=(l[1]-'A')*10-90;
        double lonSz=20,latSz=10;
        if(l.Length>=4)
        {
            if(!char.IsDigit(l[2])||!char.IsDigit(l[3])) return false;
            lon+=(l[2]-'0')*2;
            lat+=(l[3]-'0');
            lonSz=2; latSz=1;
        }
        if(l.Length>=6)
        {
            if(l[4]<'A'||l[4]>'X'||l[5]<'A'||l[5]>'X') return false;
            // A subsquare spans 5' by 2.5', giving 24 subsquares per 2°×1° square.
            lon+=(l[4]-'A')*5.0/60.0;
            lat+=(l[5]-'A')*2.5/60.0;
            lonSz=5.0/60.0; latSz=2.5/60.0;
        }
        if(l.Length==8)
        {
            if(!char.IsDigit(l[6])||!char.IsDigit(l[7])) return false;
            // An extended square spans 30" by 15", giving 10 per subsquare.
            lon+=(l[6]-'0')*30.0/3600.0;
            lat+=(l[7]-'0')*15.0/3600.0;
            lonSz=30.0/3600.0; latSz=15.0/3600.0;
        }
        lon+=lonSz/2; lat+=latSz/2;   // środek pola
        return true;
    }

    /// <summary>Zapis kanoniczny poprawnego lokatora: pole wielkimi literami, pod-pole małymi; niepoprawny bez zmian.</summary>
    public static string Normalize(string locator)
    {
        var l=(locator??"").Trim();
        if(!TryToLatLon(l,out _,out _)) return l;                     // niepoprawny: bez zmian
        var arr=l.ToCharArray();
        for(int i=0;i<arr.Length;i++)
            arr[i]=i<2?char.ToUpperInvariant(arr[i])
                   :(i>=4&&i<=5)?char.ToLowerInvariant(arr[i])
                   :arr[i];
        return new string(arr);
    }

    /// <summary>
    /// Lokator dla danej pozycji (lat [−90, +90], lon [−180, +180]; wartości spoza zakresu są przycinane).
    /// </summary>
    /// <param name="pairs">Liczba par znaków: 2 = kwadrat (1° lat, 2° lon), 3 = pod-pole, 4 = pole rozszerzone.</param>
    public static string FromLatLon(double lat,double lon,int pairs=3)
    {
        // The upper limit stays just below 360/180, so the letter never passes 'R' at the +180° or
        // +90° edge.
        lon=Math.Clamp(lon+180,0,359.999999);
        lat=Math.Clamp(lat+90,0,179.999999);

        char[] c=new char[pairs*2];
        c[0]=(char)('A'+(int)(lon/20));
        c[1]=(char)('A'+(int)(lat/10));
        if(pairs>=2)
        {
            c[2]=(char)('0'+(int)(lon%20/2));
            c[3]=(char)('0'+(int)(lat%10));
        }
        if(pairs>=3)
        {
            // pod-pole: 5' długości i 2,5' szerokości, małe litery
            c[4]=(char)('a'+(int)(lon%2*12));
            c[5]=(char)('a'+(int)(lat%1*24));
        }
        if(pairs>=4)
        {
                // A 5' remainder ×120 gives 10 steps of 30". A 2.5' remainder ×240 gives 10 steps
                // of 15".
                c[6]=(char)('0'+(int)(lon%(5.0/60)*120));
                c[7]=(char)('0'+(int)(lat%(2.5/60)*240));
        }
        return new string(c);
    }

    static double Rad(double d)=>d*Math.PI/180.0;
    static double Deg(double r)=>r*180.0/Math.PI;

    /// <summary>Odległość po wielkim kole [km] (haversine).</summary>
    public static double DistanceKm(double lat1,double lon1,double lat2,double lon2)
    {
        double dLat=Rad(lat2-lat1),dLon=Rad(lon2-lon1);
        double a=Math.Sin(dLat/2)*Math.Sin(dLat/2)+Math.Cos(Rad(lat1))*Math.Cos(Rad(lat2))*Math.Sin(dLon/2)*Math.Sin(dLon/2);
        // The Min(1, …) caps rounding error so Asin stays defined for nearly antipodal points.
        return 2*EarthRadiusKm*Math.Asin(Math.Min(1,Math.Sqrt(a)));
    }

    /// <summary>Azymut od Punktu 1 do Punktu 2 (°, 0=N, 90=E, 180=S, 270=W).</summary>
    public static double BearingDeg(double lat1,double lon1,double lat2,double lon2)
    {
        double dLon=Rad(lon2-lon1);
        double y=Math.Sin(dLon)*Math.Cos(Rad(lat2));
        double x=Math.Cos(Rad(lat1))*Math.Sin(Rad(lat2))-Math.Sin(Rad(lat1))*Math.Cos(Rad(lat2))*Math.Cos(dLon);
        double b=Deg(Math.Atan2(y,x));
        // Atan2 yields -180..180; shifting it gives 0..360.
        return (b+360)%360;
    }

    /// <summary>Odległość [km] i azymut drogi krótkiej między środkami dwóch lokatorów;
    /// false, gdy któryś lokator jest niepoprawny.</summary>
    public static bool TryDistanceBearing(string from,string to,out double km,out double bearing)
    {
        km=bearing=0;
        if(!TryToLatLon(from,out var lat1,out var lon1)||!TryToLatLon(to,out var lat2,out var lon2)) return false;
        km=DistanceKm(lat1,lon1,lat2,lon2);
        bearing=BearingDeg(lat1,lon1,lat2,lon2);
        return true;
    }
}

namespace HamClock.Core.Geo;

/// <summary>Pojedynczy obiekt mapy z prostokątem ograniczającym; geometria dekodowana leniwie przy pierwszym odczycie.</summary>
public sealed class MapFeature
{
    readonly MapData _owner;
    readonly int _offset;
    readonly bool _polygons;
    float[][]? _rings;
    bool[][]? _seams;
    bool[]? _ccw;

    internal MapFeature(MapData owner,bool polygons,float minZoom,float minLon,float minLat,float maxLon,float maxLat,int offset)
    {
        _owner=owner; _polygons=polygons;
        MinZoom=minZoom; MinLon=minLon; MinLat=minLat; MaxLon=maxLon; MaxLat=maxLat; _offset=offset;
    }

    /// <summary>Najmniejsze powiększenie, przy którym obiekt jest rysowany.</summary>
    public float MinZoom {get;}

    /// <summary>Minimalna długość geograficzna prostokąta ograniczającego.</summary>
    public float MinLon {get;}

    /// <summary>Minimalna szerokość geograficzna prostokąta ograniczającego.</summary>
    public float MinLat {get;}
    /// <summary>Maksymalna długość geograficzna prostokąta ograniczającego.</summary>
    public float MaxLon {get;}

    /// <summary>Maksymalna szerokość geograficzna prostokąta ograniczającego.</summary>
    public float MaxLat {get;}

    /// <summary>Pierścienie (lub linie) obiektu; dekodowane przy pierwszym odczycie.</summary>
    public IReadOnlyList<float[]> Rings { get { Decode(); return _rings!; } }

    /// <summary>Znaczniki szwów dla każdego pierścienia; dekodowane razem z <see cref="Rings"/>.</summary>
    public IReadOnlyList<bool[]> Seams { get { Decode(); return _seams!; } }

    /// <summary>Orientacja każdego pierścienia (przeciwnie do ruchu wskazówek zegara); dekodowana razem z <see cref="Rings"/>.</summary>
    public IReadOnlyList<bool> Ccw { get { Decode(); return _ccw!; } }

    void Decode()
    {
        // _rings is the readiness flag read without the lock, so it is assigned last in the block
        // below.
        if(_rings is not null) return;              // już zdekodowane — bez blokady
        // The lock is on the owner, so decodes of every feature of one MapData are serialized.
        lock(_owner.SyncRoot)
        {
            if(_rings is not null) return;          // zdekodował inny wątek
            _owner.Decode(_offset,_polygons,out var rings,out var seams,out var ccw);
            // Seams and orientation are stored before _rings, so a reader that sees _rings set
            // finds them filled as well.
            _ccw=ccw; _seams=seams; _rings=rings;
        }
    }
}

/// <summary>Warstwa mapy danego rodzaju i poziomu szczegółowości z listą obiektów.</summary>
public sealed class MapLayer
{
    internal MapLayer(MapLayerKind kind,int lod,MapFeature[] features)
    {
        Kind=kind; Lod=lod; Features=features;
    }

    /// <summary>Rodzaj warstwy.</summary>
    public MapLayerKind Kind {get;}
    /// <summary>Poziom szczegółowości.</summary>
    public int Lod {get;}
    /// <summary>Obiekty warstwy.</summary>
    public IReadOnlyList<MapFeature> Features {get;}
}

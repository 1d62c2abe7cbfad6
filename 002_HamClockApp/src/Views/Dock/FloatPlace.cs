namespace HamClock.App.Views.Dock;

/// <summary>Położenie (piksele ekranu) i rozmiar okna odłączonego panelu.</summary>
public readonly record struct FloatPlace(int X, int Y, double Width, double Height);

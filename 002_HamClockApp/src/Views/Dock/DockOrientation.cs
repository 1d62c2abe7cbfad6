/*
 * Declares the two dock orientations, landscape and portrait, as an enum.
 */
namespace HamClock.App.Views.Dock;

public enum DockOrientation { Landscape, Portrait }

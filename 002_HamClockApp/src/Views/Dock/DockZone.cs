/*
 * Declares the three dock zones, left, right and bottom, as an enum.
 */
namespace HamClock.App.Views.Dock;

public enum DockZone { Left, Right, Bottom }

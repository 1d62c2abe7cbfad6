/*
 * XAML markup extension that resolves its value when loaded by looking up Section and Key through
 * Lang.getText, passing Text as the default value.
 */
using System;
using Avalonia.Markup.Xaml;
using HamClock.Core.Infrastructure;

namespace HamClock.App.Controls;
public sealed class TrExtension : MarkupExtension
{
    public TrExtension(string section, string key, string text)
    {
        Section = section;
        Key = key;
        Text = text;
    }
    /// <summary>
    /// Lets XAML set the properties by name; each starts as an empty string.
    /// </summary>
    public TrExtension() : this("", "", "") { }
    public string Section { get; set; }
    /// <summary>
    /// Group and Fallback are aliases for Section and Text.
    /// </summary>
    public string Group { get => Section; set => Section = value; }
    public string Fallback { get => Text; set => Text = value; }
    public string Key { get; set; }
    public string Text { get; set; }
    public override object ProvideValue(IServiceProvider serviceProvider)
    {
        return Lang.getText(sect: Section, key: Key, defVal: Text);
    }

}

using Microsoft.Maui;
using Microsoft.Maui.Graphics;

namespace OthelloDataAnalyzer;
/// <summary>
/// Side length of the square board drawing area; DrawBoard derives all layout from it.
/// </summary>
public static class SharedValues
{
    public static int ControlL = 600;
}

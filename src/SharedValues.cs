using Microsoft.Maui;
using Microsoft.Maui.Graphics;

namespace OthelloDataAnalyzer;
/// <summary>
/// Side length of the square board drawing area; DrawBoard derives all layout from it.
/// </summary>
public static class SharedValues
{
    public static int ControlL = 600;
    /// <summary>
    /// The Edax engine that LegalMoveHelper runs; its folder is the engine's working folder.
    /// </summary>
    public static string EdaxPath = "C:\\edax-4.6-MS-windows-x86\\wEdax-x86-64-v3.exe";
}

// The stand-in phone's start (README): the app starts, then one command a line from standard
// input; the phone's folder (app data, cache, board.svg) is the first argument, or a temp folder.
var folder = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "othello-phone");
var phone = new Phone.Phone(folder, Console.Out);
phone.Start();
string? line;
while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
{
    if (line.Trim().Length == 0) continue;
    Console.WriteLine($"> {line.Trim()}");
    phone.Command(line.Trim());
}

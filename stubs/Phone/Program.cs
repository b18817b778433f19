// Stand-in for the phone: its start. `--server URL` (App.pUrl) and `--device ID` (the device id),
// then one touch a line on standard input; the screen is printed after each.
using System;
using ObmeDor.Handset;

string server = "http://127.0.0.1:5080/", device = "phone-1";
for (int i = 0; i + 1 < args.Length; i++)
{
    if (args[i] == "--server") server = args[++i];
    else if (args[i] == "--device") device = args[++i];
}
using var phone = Phone.Start(server, device);
Console.WriteLine(phone.Screen);
for (string line; !phone.Closed && (line = Console.ReadLine()?.Trim()) != null;)
{
    if (line.Length == 0) continue;
    if (line == "quit") break;
    Console.WriteLine("\n> " + line);
    try { phone.Command(line); }
    catch (PhoneException e) { Console.WriteLine("! " + e.Message.Split('\n')[0]); }
    Console.WriteLine(phone.Screen);
}

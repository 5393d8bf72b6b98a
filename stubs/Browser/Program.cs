// Stand-in for the web browser that the tray program serves: it prints the arguments it was
// started with, connects to the tray program's pipe, prints every line it receives, and sends each
// line typed on its standard input (a newEmail or end message) to the tray program.
using System.IO.Pipes;
using System.Text;

Console.WriteLine("started with: " + string.Join(" ", args));

using var pipe = new NamedPipeClientStream(".", "SystemTrayApp", PipeDirection.InOut);
pipe.Connect();
Console.WriteLine("connected to the tray program");
var utf8 = new UTF8Encoding(false);
var reader = new StreamReader(pipe, utf8);
var writer = new StreamWriter(pipe, utf8) { AutoFlush = true };

_ = Task.Run(() =>
{
    string? line;
    while ((line = reader.ReadLine()) != null)
    {
        Console.WriteLine("received: " + line);
    }
    Console.WriteLine("the tray program closed the pipe");
});

string? input;
while ((input = Console.ReadLine()) != null)
{
    writer.WriteLine(input);
}

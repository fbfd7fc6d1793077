// The game stand-in's console: `dotnet run --project stubs/Game -- OPTIONS < commands`.
// Frames run in real time, about 60 a second; each line read from standard input is a command.
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace GameStandIn
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string root = "game", geminiKey = "gemini-teste", azureKey = "azure-teste", withheld = null;
            int hostPort = 0, clientPort = 0;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--root": root = args[i + 1]; break;
                    case "--host": hostPort = int.Parse(args[i + 1]); break;
                    case "--client": clientPort = int.Parse(args[i + 1]); break;
                    case "--gemini-key": geminiKey = args[i + 1]; break;
                    case "--azure-key": azureKey = args[i + 1]; break;
                    case "--withhold-model": withheld = args[i + 1]; break;
                    default:
                        Console.Error.WriteLine($"Opcao desconhecida: {args[i]}");
                        return 2;
                }
            }

            var commands = new BlockingCollection<string>();
            new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null) commands.Add(line);
                commands.CompleteAdding();
            }) { IsBackground = true }.Start();

            using (var game = new Game(root, hostPort, clientPort, geminiKey, azureKey, withheld, Console.WriteLine) { RealTime = true })
            {
                while (!game.Quit && !commands.IsCompleted)
                {
                    // One command a frame, as a player at the keyboard would give them.
                    if (commands.TryTake(out string command)) game.Execute(command);
                    game.Frame();
                }
            }
            return 0;
        }
    }
}

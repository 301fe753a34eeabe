// Starts the stand-in game: `dotnet run --project stubs/Host -- [--root DIR] [--world NAME] [--name NAME] [--id ID] [-nographics]`,
// then takes typed lines until `quit` or the end of input.
namespace Host
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var host = new GameHost(args);
            host.Start();
            host.RunSeconds(1f);
            string line;
            while ((line = System.Console.ReadLine()) != null)
                if (!host.Type(line)) return;
            host.Quit();
        }
    }
}

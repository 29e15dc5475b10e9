// Starts the example host: dotnet run --project example -- CONFIG_DIR, then one command a line.
namespace WayfarerRecall.Example
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var host = new GameHost(args.Length > 0 ? args[0] : "config");
            string line;
            while ((line = System.Console.ReadLine()) != null && host.Execute(line)) { }
            host.Quit();
        }
    }
}

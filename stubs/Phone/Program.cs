// Stand-in for the phone: the console is its screen and its touches (see the README's list of commands).
using System;
using System.IO;

namespace Phone
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string storage = Path.Combine(AppContext.BaseDirectory, "IsolatedStore");
            Uri proxy = null;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--storage") storage = args[i + 1];
                else if (args[i] == "--proxy") proxy = new Uri(args[i + 1]);
            }
            using (PhoneHost phone = new PhoneHost(storage, proxy))
            {
                Console.WriteLine(phone.Launch());
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    Console.WriteLine("> " + line);
                    Console.WriteLine(phone.Do(line));
                    if (line.Trim() == "quit") break;
                }
            }
            return 0;
        }
    }
}

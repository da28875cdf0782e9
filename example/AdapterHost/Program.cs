using System;
using System.Reflection;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace AdapterHost
{
    /// <summary>
    /// Does the Edge host's part: binds the public method of a type of the AudibleWin32Adapter
    /// assembly as Func&lt;object, Task&lt;object&gt;&gt;, calls it with the input string and prints the
    /// result as JSON.
    /// Usage: AdapterHost &lt;type&gt; &lt;method&gt; [input]
    /// </summary>
    public static class Program
    {
        public static async Task<int> Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: AdapterHost <type> <method> [input]");
                return 2;
            }

            try
            {
                Type type = Assembly.Load("AudibleWin32Adapter").GetType(args[0], true);
                Func<object, Task<object>> call = (Func<object, Task<object>>)Delegate.CreateDelegate(typeof(Func<object, Task<object>>), Activator.CreateInstance(type), args[1]);
                object result = await call(args.Length > 2 ? args[2] : null);
                Console.WriteLine(JsonConvert.SerializeObject(result));
                return 0;
            }
            catch (Exception ex)
            {
                for (Exception e = ex; e != null; e = e.InnerException)
                {
                    Console.Error.WriteLine(e.Message);
                }
                return 1;
            }
        }
    }
}

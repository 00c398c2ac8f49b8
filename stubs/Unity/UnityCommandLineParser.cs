// Stand-in for the UnityCommandLineParser package: runs each static method marked
// [CommandLineCommand("name")] whose -name is among the program's arguments.
using System;
using System.Reflection;

namespace UnityCommandLineParser
{
    [AttributeUsage(AttributeTargets.Method)]
    public class CommandLineCommandAttribute : Attribute
    {
        public string Name { get; }

        public CommandLineCommandAttribute(string name)
        {
            Name = name;
        }
    }

    public static class CommandLineParser
    {
        /// <summary>
        /// 引数にあるコマンドを実行 (このパッケージを参照するアセンブリから探す)
        /// </summary>
        public static void Run(string[] args)
        {
            string own_name = typeof(CommandLineParser).Assembly.GetName().Name;
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (Array.Exists(assembly.GetReferencedAssemblies(), a => a.Name == own_name) == false) continue;
                foreach (var type in assembly.GetTypes())
                {
                    foreach (var method in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                    {
                        var command = method.GetCustomAttribute<CommandLineCommandAttribute>();
                        if (command != null && Array.IndexOf(args, "-" + command.Name) >= 0)
                        {
                            method.Invoke(null, null);
                        }
                    }
                }
            }
        }
    }
}

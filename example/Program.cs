// Prints the page given (Default.aspx), after the clicks given after it (Sort$sumbyrow ...).
using System;
using System.IO;
using System.Linq;

namespace Example
{
	public static class Program
	{
		public static void Main(string[] args)
		{
			string siteFolder = Path.GetDirectoryName(Path.GetDirectoryName(typeof(Program).Assembly.Location));
			Console.WriteLine(Host.Create(siteFolder).Render(args[0], args.Skip(1).ToArray()));
		}
	}
}

// Prints the page given (Default.aspx).
using System;
using System.IO;

namespace Example
{
	public static class Program
	{
		public static void Main(string[] args)
		{
			string siteFolder = Path.GetDirectoryName(Path.GetDirectoryName(typeof(Program).Assembly.Location));
			Console.WriteLine(Host.Create(siteFolder).Render(args[0]));
		}
	}
}

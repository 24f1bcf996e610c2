/*
 * Each test starts the rest program through dotnet with the chosen -d and -c arguments, then
 * checks its printed output or the rest folder it generates. The two connection strings written to
 * web.config differ only in Initial Catalog: "shop" names the test database, while "no-conn"
 * points at "none", which the last test expects to fail to connect.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace tests
{
    // Runs the built program as a user does, in a fresh folder with its own web.config,
    // against the SQL Server stand-in that tests/run starts over tests/shop.sql.
    public class RestTests
    {
        /// <summary>
        /// As an instance field, this gives every test its own folder, because xUnit builds a new
        /// class instance for each test.
        /// </summary>
        string dir = Directory.CreateTempSubdirectory().FullName;

        string run(string args)
        {
            string server = "connectionString=\"Data Source=127.0.0.1,1433;User ID=sa;Password=sa;Initial Catalog=";
            File.WriteAllText(Path.Combine(dir, "web.config"), "<configuration><connectionStrings>" +
                $"<add name=\"shop\" {server}shop\" /><add name=\"no-conn\" {server}none\" /></connectionStrings></configuration>");
            ProcessStartInfo start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "rest.dll") + " " + args);
            start.WorkingDirectory = dir;
            start.RedirectStandardOutput = true;
            using (Process p = Process.Start(start))
            {
                // ReadToEnd returns only once the program closes its output, so any files it
                // writes exist before the assertions read them.
                return p.StandardOutput.ReadToEnd();
            }
        }

        [Fact]
        public void WritesAClassPerTable()
        {
            run("-dmssql -cshop");
            string text = File.ReadAllText(Path.Combine(dir, "rest", "shop.cshtml"));
            Assert.Equal(new[] { "customer", "order_line" },
                Regex.Matches(text, @"public class (\w+)").Select(m => m.Groups[1].Value).OrderBy(n => n));
            Assert.Contains("new mssql(\"shop\").post(\"Tb_Customer\",data)", text);
            Assert.Contains(".put(\"order_line\",\"order_id,line\",data)", text);
        }

        [Fact]
        public void PrintsUsageWithoutConnectionName()
        {
            string[] lines = run("-dmssql").Split('\n', StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal(2, lines.Length);
            // The second printed line must be exactly the usage line; splitting drops empty
            // entries, so a trailing newline does not add a line.
            Assert.Equal("rest -dmssql[mysql..] -cdefault", lines[1]);
            Assert.False(Directory.Exists(Path.Combine(dir, "rest")));
        }

        [Fact]
        public void WritesNothingForOtherDatabaseTypes()
        {
            run("-dmysql -cshop");
            Assert.False(Directory.Exists(Path.Combine(dir, "rest")));
        }

        [Fact]
        public void PrintsErrorWhenConnectionFails()
        {
            Assert.Contains("error", run("-dmssql -cno-conn"));
            Assert.False(Directory.Exists(Path.Combine(dir, "rest")));
        }
    }
}

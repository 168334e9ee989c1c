// Stand-in for Microsoft SQL Server on machines that have none. It is not SQL Server: a small
// TDS 7.4 server that keeps its database in SQLite through Mono.Data.Sqlite and serves the part of
// the protocol and of T-SQL that CheckAml and Entity Framework 6 send through System.Data.SqlClient.
// Usage: mono SqlServer.exe PORT DATABASE_FILE [T-SQL_FILE ...]
// The T-SQL files (the schema, then data) run once at start, in the order given.
using System;
using System.Linq;
using System.Threading;

namespace SqlServer
{
    static class Program
    {
        static void Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: SqlServer.exe PORT DATABASE_FILE [T-SQL_FILE ...]");
                Environment.Exit(2);
            }
            Server.Start(int.Parse(args[0]), args[1], args.Skip(2));
            Console.WriteLine("SqlServer stand-in listening on 127.0.0.1:" + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}

// Stand-in for SQL Server (see Tds.cs): dotnet SqlServer.dll <port> <database file> <sql folder>
using SqlServerStandIn;

var engine = new Engine(args[1], args[2]);
new TdsServer(engine).Listen(int.Parse(args[0]));

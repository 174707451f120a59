// Stand-ins des serveurs extérieurs de Zugzwang (pas les vrais services) :
//   dotnet run --project stubs/Zugzwang.Stubs -- --urls http://127.0.0.1:5080
using Zugzwang.Stubs;

var app = StubHost.Build(args);
app.Run();

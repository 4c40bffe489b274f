// STAND-IN for the vendor's backend server, which cannot be had here. Not the real service: a small
// in-memory ASP.NET Core server for runs and tests of the program on this machine. It serves the
// licence (device lock) check, which always refuses; sign-in and account; data sync; catalogs and
// ratings; the plug-in market; the update file.
// Start: dotnet run --project stubs/Backend -- --urls http://127.0.0.1:5080 [--plugins DIR] [--updates DIR]
var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();

app.MapApi();
app.MapUpdates(app.Configuration["updates"]);
app.MapMarket(app.Configuration["plugins"]);
app.Run();

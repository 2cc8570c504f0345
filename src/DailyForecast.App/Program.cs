using DailyForecast.App;

// Static web assets (Radzen's _content files) are served from the build output as the desktop
// shell does, so `dotnet run` shows the styled app in any environment.
var app = DailyForecastWebApplication.Create(args, builder => builder.WebHost.UseStaticWebAssets());
app.Run();

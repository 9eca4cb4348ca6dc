/*
 * Starts the web service with controllers, after giving dbhelper the DPM connection string.
 */
using DPMService.Models;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddControllers();
var app = builder.Build();
dbhelper.connectionstring = app.Configuration.GetConnectionString("DPM");
app.MapControllers();
app.Run();

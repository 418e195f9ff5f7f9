// Plays the platform's part: starts the stand-in host with the hydraulic event module and the data file
// given as the first argument (the other arguments go to the web app).
using FendaVia.Influx.HydraulicEvent;
using Lordetro.Em2s.Application.Web.API;

return InfluxHost.Run(new HydraulicEventModule(), args);

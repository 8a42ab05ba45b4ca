// A stand-in for the SynoFen website and account service, not the real one. It listens on this PC only:
//   dotnet run --project stubs/SynoFenService -- --urls http://127.0.0.1:5080
SynoFen.Stubs.StandIn service;
try { service = await SynoFen.Stubs.StandIn.StartAsync(args); }
catch (ArgumentException ex) { Console.Error.WriteLine(ex.Message); return 1; }
await using (service) await service.WaitForShutdownAsync();
return 0;

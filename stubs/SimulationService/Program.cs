// Stand-in of the simulation service that archives hydraulic events (not the real service).
SimulationService.SimulationServiceApp.Build(args).Run();

// Stands in for the JalraFen server's entry point: starts the in-memory stand-in on the loopback
// address given by the `urls` setting (http://127.0.0.1:7233 when none is given).
JalraFen.ServerStub.ServerStubApp.Build(args).Run();

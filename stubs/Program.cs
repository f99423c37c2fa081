// STAND-IN for Cybelia Core and the Evvibex server: see StubServer.cs.
Evvibex.Stubs.StubServer.Build(args).Run();

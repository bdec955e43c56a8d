// Stand-in for the LanriMex relay: see RelayServer.cs.
ValbeTro.Stubs.Relay.RelayServer.Build(args).Run();

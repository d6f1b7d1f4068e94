// Stand-in server: see StandIn.cs.
await Nova.StandIn.StandIn.Create(args).RunAsync();

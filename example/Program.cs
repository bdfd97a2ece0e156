// Builds the example site and serves it until the host stops.
ExampleSite.Build(args).Run();

// Stand-in for the remote asset library, used to run and test the add-on locally.
TenantApp.Build(args).Run();

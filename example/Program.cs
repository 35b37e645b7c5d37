// The example's entry: an optional game folder, then the host's start and the typed commands (see README).
var host = new LanleVo.Example.Host(args.Length > 0 ? args[0] : null);
host.Start();
host.Run(System.Console.In);

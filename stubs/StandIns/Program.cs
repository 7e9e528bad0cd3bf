// The stand-ins for what can't be had on this machine, one a first argument.
// Each one's file says what it stands in for; none is part of the bridge.
switch (args.FirstOrDefault())
{
	case "server": await ServerStandIn.RunAsync(args[1..]); break;
	default:
		Console.Error.WriteLine("usage: StandIns server [--urls http://127.0.0.1:PORT]");
		return 2;
}
return 0;

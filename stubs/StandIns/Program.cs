// The stand-ins for what can't be had on this machine, one a first argument.
// Each one's file says what it stands in for; none is part of the bridge.
switch (args.FirstOrDefault())
{
	case "server": await ServerStandIn.RunAsync(args[1..]); break;
	case "vdj": await VdjStandIn.RunAsync(args[1..]); break;
	case "wnp": await WnpStandIn.RunAsync(args[1..]); break;
	case "denon": await DenonStandIn.RunAsync(args[1..]); break;
	default:
		Console.Error.WriteLine("usage: StandIns server --urls URL | vdj --port P --password W --decks FILE | wnp --decks FILE | denon --decks FILE --announce-port P");
		return 2;
}
return 0;

// Stand-in for the application server behind IKBiProdiWCF, which can't be had here: listens on
// 127.0.0.1 at the port given as the first argument until the process is stopped.
using System;
using System.Threading;
using KBiProdiServer;

var server = StandInServer.Start(int.Parse(args[0]));
Console.WriteLine(server.Port);
Thread.Sleep(Timeout.Infinite);

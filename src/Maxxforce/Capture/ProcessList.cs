/*
 * Holds the processes matching a name, so callers can count them and release every Process handle
 * by disposing the list.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Security.Principal;

namespace MelviRo.Maxxforce.Capture {
    internal sealed class ProcessList : IDisposable { Process[] processes; public ProcessList(string name){processes=Process.GetProcessesByName(name);} public int Count{get{return processes.Length;}} public void Dispose(){foreach(var p in processes)p.Dispose();} }
}

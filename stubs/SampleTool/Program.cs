// Stand-in for a managed tool: a console program with a file version that records each start.

using System;
using System.Diagnostics;
using System.IO;

var version = FileVersionInfo.GetVersionInfo(typeof(Program).Assembly.Location).FileVersion;
var line = $"SampleTool {version} started";
File.AppendAllText(Path.Combine(Environment.CurrentDirectory, "launched.txt"), line + Environment.NewLine);
Console.WriteLine(line);

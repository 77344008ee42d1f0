/*
 * Stand-in for the QuickMute app, which is not in this repo: the installer's build zips this
 * program's output as its payload, so that QuickMute.exe is what gets installed and launched. All
 * it does is append the arguments it was started with to launch-args.txt beside itself, so a launch
 * after install, and its --updated argument, can be seen.
 */
using System;
using System.IO;

File.AppendAllText(
    Path.Combine(AppContext.BaseDirectory, "launch-args.txt"),
    string.Join(" ", args) + Environment.NewLine);

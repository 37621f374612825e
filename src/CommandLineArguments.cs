/*
 * Reads switches of the form /key=value from the command line and keeps a process id, a process
 * name and a channel name. It reports whether all three arrived with usable values. Arguments that
 * don't fit the pattern, or that name another key, are ignored.
 */
using System;
using Zentevik.PSP.SpeechExec;
using SpExec.Email.Mapi.Shared;
using System.Text.RegularExpressions;

namespace SpExec.SE64Mailer
{
    class CommandLineArguments
    {
        int _seProcessId;
        string _seProcessName;
        string _channelName;

        public CommandLineArguments(string[] cmdLineArgs)
        {
            Trace.LogEnter("CommandLineArguments", "ParseCommandLineString", "{0}", cmdLineArgs == null ? "" : string.Join(" ", cmdLineArgs));

            // Keys are compared case-insensitively, and a repeated key overwrites the earlier one;
            // for example, /sepid=7 followed by /SEPID=9 leaves 9.
            Array.ForEach(cmdLineArgs, delegate(string arg)
            {
                // Command line pattern: /<key>=<value>, where key is via regexp "[A-Za-z]" (one or more from
                // A - Z characters), value "[A-Za-z0-9-.]" (one or more of A - Z, 0-9, - or . characters).
                Match match = Regex.Match(arg, @"^/([A-Za-z]+)=([A-Za-z0-9-.]+)$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
                if (match.Success)
                {
                    if (string.Compare(match.Groups[1].Value, "SEPID", true) == 0)
                    {
                        // A value such as "1.5", or one too large for int, fails to parse and
                        // leaves 0, which AreAllParamsProvided treats as missing.
                        if (!int.TryParse(match.Groups[2].Value, out _seProcessId)) _seProcessId = 0;
                    }
                    else if (string.Compare(match.Groups[1].Value, "SEName", true) == 0)
                    {
                        _seProcessName = match.Groups[2].Value;
                    }
                    else if (string.Compare(match.Groups[1].Value, "Channel", true) == 0)
                    {
                        _channelName = match.Groups[2].Value;
                    }
                }
            });
        }

        public int SEProcessId { get { return _seProcessId; } }
        public string SEProcessName { get { return _seProcessName; } }
        public string ChannelName { get { return _channelName; } }

        public Boolean AreAllParamsProvided 
        { 
            get 
            {
                // A parsed negative id such as /SEPID=-3 also counts as missing, because only ids
                // above zero pass.
                return _seProcessId > 0 && !String.IsNullOrEmpty(_seProcessName) && !String.IsNullOrEmpty(_channelName);
            }
        }
    }
}

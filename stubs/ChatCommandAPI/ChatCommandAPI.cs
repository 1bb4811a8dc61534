/*
 * Stand-in for the ChatCommandAPI mod, which can't be had here. Constructing a command registers
 * it; a chat line "/word args" goes to the command named word, or aliased so, and a
 * CommandException it throws shows in chat as an error. Chat prints to the console.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ChatCommandAPI.Utils;

namespace ChatCommandAPI
{
    /// <summary>Declares the word a command answers to: a class can't have a member of its own name.</summary>
    public abstract class CommandBase
    {
        public abstract string Command { get; }
    }

    public abstract class Command : CommandBase
    {
        static readonly List<Command> Registered = new List<Command>();

        protected Command() { Registered.Add(this); }

        public abstract string Name { get; }
        public abstract string Description { get; }
        public abstract string[] Aliases { get; }
        public abstract string[] Syntax { get; }

        public abstract void Invoke(string args);

        /// <summary>
        /// Runs a chat line. False when it names no command; the one registered last wins, as it
        /// replaced the earlier ones.
        /// </summary>
        public static bool Handle(string line)
        {
            if (!line.StartsWith("/")) return false;
            string[] parts = line.Substring(1).Split(new[] { ' ' }, 2);
            Command c = Registered.LastOrDefault(x => string.Equals(x.Command, parts[0], StringComparison.OrdinalIgnoreCase)
                || x.Aliases.Contains(parts[0], StringComparer.OrdinalIgnoreCase));
            if (c == null) return false;
            try { c.Invoke(parts.Length > 1 ? parts[1] : ""); }
            catch (CommandException e) { Chat.Print("Error: " + e.Message); }
            return true;
        }
    }

    public class CommandException : Exception
    {
        public CommandException(string message) : base(message) { }
    }
}

namespace ChatCommandAPI.Utils
{
    public static class Chat
    {
        public static void Print(string text, string color = null) { Console.WriteLine(text); }
    }
}

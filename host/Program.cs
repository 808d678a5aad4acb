// The start of the program: what Unity does when the player launches. Builds the project context and
// the screen-sharing scene, runs them on the engine stand-in's player loop and takes a person's input
// as lines on standard input until the person quits.
using System;
using System.Collections.Concurrent;
using System.Threading;
using UnityEngine;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Prirarix.Tests")]

namespace Prirarix.Host
{
    public static class Program
    {
        /// <summary>
        /// Input lines are read on a background thread and handled on the main thread between
        /// frames, one line a frame; the end of input quits.
        /// </summary>
        public static void Main()
        {
            PlayerLoop.Initialize();
            World world = Builder.Build();
            var person = new Person(world);
            var lines = new ConcurrentQueue<string>();
            new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    lines.Enqueue(line);
                }
                lines.Enqueue("quit");
            }) { IsBackground = true }.Start();

            while (person.Running)
            {
                if (!person.Waiting && lines.TryDequeue(out string line))
                {
                    person.Handle(line);
                }
                PlayerLoop.RunFrame();
            }

            PlayerLoop.Quit();
            world.Scene.Dispose();
            world.Project.Dispose();
            Environment.Exit(0);
        }
    }
}

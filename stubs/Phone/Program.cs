// The host's part of starting the app: boots the Android stand-in, starts MainActivity and passes screen commands to it.
using System;
using Android.Testing;

namespace Phone
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            Screen.Noticed += notice => Console.WriteLine("* " + notice);
            try
            {
                Android.Testing.Phone.Boot(typeof(Apiary.MainActivity), args);
            }
            catch (ArgumentException e)
            {
                Console.Error.WriteLine(e.Message);
                return 2;
            }
            Console.WriteLine(Screen.Text());
            Console.WriteLine("commands: " + Screen.Commands);
            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                if (line.Trim() != "")
                {
                    Console.WriteLine(Screen.Run(line));
                }
            }
            Android.Testing.Phone.EndProcess("quit");
            return 0;
        }
    }
}

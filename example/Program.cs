/*
 * Prints, for each command-line argument taken as a file path, the path followed by one indented
 * line per MediaInfo property: frame format fields, duration, audio bounds, tag fields and the two
 * hash strings. Each path gets a fresh MediaInfo, so nothing carries over between files.
 */
using System;
using ID3;

namespace Example
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            foreach (string path in args)
            {
                // The tests show that a path that doesn't exist still constructs, leaving Head at
                // -1 and DNA and Hash empty.
                MediaInfo info = new MediaInfo(path);
                Console.WriteLine(path);
                Console.WriteLine("  MpegVersion: " + info.MpegVersion);
                Console.WriteLine("  LayerVersion: " + info.LayerVersion);
                Console.WriteLine("  BitRate: " + info.BitRate);
                Console.WriteLine("  Sampling: " + info.Sampling);
                Console.WriteLine("  Padding: " + info.Padding);
                Console.WriteLine("  SoundTrack: " + info.SoundTrack);
                Console.WriteLine("  CopyRight: " + info.CopyRight);
                Console.WriteLine("  Original: " + info.Original);
                Console.WriteLine("  FrameLength: " + info.FrameLength);
                Console.WriteLine("  Duration: " + info.Duration);
                Console.WriteLine("  Head: " + info.Head);
                Console.WriteLine("  Mp3Begin: " + info.Mp3Begin);
                Console.WriteLine("  Tail: " + info.Tail);
                Console.WriteLine("  XingHead: " + info.XingHead);
                Console.WriteLine("  LameTag: " + info.LameTag);
                Console.WriteLine("  DNA: " + info.DNA);
                Console.WriteLine("  Hash: " + info.Hash);
            }
        }
    }
}

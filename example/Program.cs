using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using jp2lib;

// example IN OUT: a .jp2 or .j2k IN is decoded and saved as the PNG OUT; any other image IN is
// written to OUT as JPEG 2000.
static class Program
{
    static int Main(string[] args)
    {
        if (args.Length != 2)
        {
            Console.Error.WriteLine("usage: example IN OUT");
            return 2;
        }
        try
        {
            string extension = Path.GetExtension(args[0]).ToLowerInvariant();
            if (extension == ".jp2" || extension == ".j2k")
            {
                Bitmap bitmap = GDIBitmapCreationStrategy.CastToImage(ConvertJP2.FromFile(args[0], new GDIBitmapCreationStrategy()));
                bitmap.Save(args[1], ImageFormat.Png);
            }
            else
            {
                using (var image = new Bitmap(args[0]))
                using (var output = File.Create(args[1]))
                {
                    ConvertJP2.ToStream(image, output);
                }
            }
            return 0;
        }
        catch (Exception e)
        {
            Console.Error.WriteLine(e.Message);
            return 1;
        }
    }
}

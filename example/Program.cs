using System;
using System.Drawing;
using System.Drawing.Imaging;

namespace WindowsApplication1{

	/// <summary>
	/// Draws the foreground of level 0 in level set 0 of a ROM file into level.png.
	/// </summary>
	public class Example{

		public static int Main(string[] args){

			DataFunctions data = new DataFunctions(args[0], "");

			if(data.getVersion() == 'f'){
				Console.WriteLine("Not a supported ROM file: " + args[0]);
				data.Close();
				return 1;
			}

			Console.WriteLine("Levels in set 0: " + data.LoadLevelSet(0));
			data.LoadLevel(0);

			int width = data.getX(), height = data.getY();
			Console.WriteLine("Level 0: " + width + " x " + height + " blocks");

			byte[] layout = new byte[width*height];
			data.ReadLevel(layout);

			//Each cell is a 128x128 block, shaded for its row
			Bitmap level = new Bitmap(width*128, height*128);
			Graphics graphics = Graphics.FromImage(level);
			for(int i = 0; i < layout.Length; i++){
				Image block = data.getFGTile(layout[i], i/width);
				if(block != null)
					graphics.DrawImage(block, (i%width)*128, (i/width)*128, 128, 128);
			}

			level.Save("level.png", ImageFormat.Png);
			data.Close();
			return 0;
		}
	}
}

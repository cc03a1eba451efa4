using System;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using System.Collections;
using System.Runtime.InteropServices;
using System.Text;

namespace WindowsApplication1{

	/// <summary>
	/// The class that provides data for Ecco, loaded from a ROM file.
	/// </summary>
	public class DataFunctions{
		
		private FileStream ROM;

		private int numLevels, currSet;

		private ushort currLevel;

		private int superHeaderLoc, levelPalettesLoc, levelGFXLoc, levelVDPRegsLoc, levelSpriteDefsLoc, levelMappingsLoc, levelAnimsLoc,
			levelLoc, spriteLoc, spriteList, subHeaderLoc, fgCount, bgCount, bgLoc;

		private ushort xLength, yLength, backX, backY, startX, startY;
		private byte[] levelHeaders;
		private int levelHeadersLoc, FG128s, BG128s, currHeaderLoc;

		private byte[][][] objSet;
		private ColorPalette[][] setPals = new ColorPalette[32][];
		private byte[] currHeader = new byte[64];

		//Offsets for different levelsets
		private int[] 
			jOffset = {0x73BDC, 0x95CDC, 0xB051C, 0xBC41C, 0xD5A2C, 0xE5B0C},
			uOffset = {0x71C8C, 0x9241C, 0xA698C, 0xACC38, 0xBF64C, 0xC95F8},
			bOffset = {0x73D10, 0x95E0C, 0xB064C, 0xBC54C, 0xD5B5C, 0xE5C3C};
		
		private byte[] objLengths = new byte[83];

		private ushort[] FGvalues = new ushort[64];
		private ushort[] BGvalues = new ushort[64];

		private byte[] levelPals = new byte[5];

		private bool jVersion, bVersion;

		private string path;

		//Create sprite arrays
		public Image[][] bankSpriteImages = new Image[5][];
		private byte[] bankSprites;
		private byte[] bankSpritePalLines;
		private bool[] bankSpriteLinks;
		private ushort[] bankSpriteHShifts;
		private ushort[] bankSpriteVShifts;
		private bool shadow_enabled;
		private bool surface;
		private bool good;

		private byte[][] FGblocks = new byte[64][];
		private byte[][] BGblocks = new byte[64][];

		private byte[] blanktile = new byte[512];
		
		public byte[] level8x8s;
		public Bitmap[] alltiles = new Bitmap[2048];

		private Image[][] FGtiles = new Image[64][], BGtiles = new Image[64][];
		private Image[] BGblank = new Image[5];

		#region Load/Save methods

		//Create a DataFunctions object from the file specified
		public DataFunctions(string fileName, string origPath){

			ROM = File.Open(fileName, FileMode.Open, FileAccess.ReadWrite);

			path = origPath;

			//Blank tile, used through the class
			for(int i = 0; i < 512; i += 2)
				blanktile[i] = 0x80;
			for(int i = 1; i < 512; i += 2)
				blanktile[i] = 0x00;

			//We want to know if the ROM file is one of the supported versions
			ROM.Seek(0x180,SeekOrigin.Begin);
			
			byte[] gameid = new byte[14];
			ROM.Read(gameid, 0, 14);

			string gameIDstring = new System.Text.ASCIIEncoding().GetString(gameid);

			good = false;

			//If it's one of the supported versions, set the necessary flags, and move the cursor to the Sprite Definitions Location
			if(String.Compare(gameIDstring, "GM G-4106  -00") == 0){
				jVersion = true;bVersion = false;good = true;
				ROM.Seek(0x4134,SeekOrigin.Begin);
			}
			else if(String.Compare(gameIDstring, "GM MK-1042 -00") == 0){
				jVersion = false;bVersion = false;good = true;
				ROM.Seek(0x39FC,SeekOrigin.Begin);
			}
			else if(String.Compare(gameIDstring, "GM MK-1042 -01") == 0){
				jVersion = false;bVersion = true;good = true;
				ROM.Seek(0x4134,SeekOrigin.Begin);
			}

			//Note down the expected lengths of all the objects/sprites

			objLengths[0] = 4;
			for(int i = 1; i < 83; i++){
				objLengths[i] = (byte)ROM.ReadByte();
				ROM.Seek(0x1F,SeekOrigin.Current);
			}

		}

		///<summary>
		///Call whenever a new level set is loaded, to get available levels
		///</summary>
		///<returns>number of levels in that set, 0 for failure</returns>
		public int LoadLevelSet(int levelSet){

			if(jVersion)
				superHeaderLoc = jOffset[levelSet];
			else if(bVersion)
				superHeaderLoc = bOffset[levelSet];
			else superHeaderLoc = uOffset[levelSet];

			ROM.Seek(superHeaderLoc,SeekOrigin.Begin);
			
			levelVDPRegsLoc = RomReadInt();

			ROM.Seek(10,SeekOrigin.Current);

			levelPalettesLoc = RomReadInt();
			RomReadInt();
			levelGFXLoc = RomReadInt();
			levelSpriteDefsLoc = RomReadInt();

			ROM.Seek(16,SeekOrigin.Current);

			levelHeadersLoc = RomReadInt();
			ROM.Seek(4,SeekOrigin.Current);
			levelAnimsLoc = RomReadInt();
			
			ROM.Seek(levelVDPRegsLoc + 0xc,SeekOrigin.Begin);

			shadow_enabled = (ROM.ReadByte() & 0x08) != 0x00;

			//Go to the Level Headers for that level set
			ROM.Seek(levelHeadersLoc,SeekOrigin.Begin);
			
			numLevels = RomReadWord();

			levelMappingsLoc = RomReadInt();

			//Read all of the level headers into a byte array
			levelHeaders = new byte[numLevels*0x28];

			ROM.Read(levelHeaders, 0, numLevels * 0x28);

			currSet = levelSet;

			//Load level 8x8 tiles
			ROM.Seek(levelGFXLoc, SeekOrigin.Begin);

			short compressed = RomReadWord();

			//Should be 0xFFFF, otherwise there's an error in the loaded ROM file
			if(compressed == -1)
				level8x8s = DecompressGfx((int)ROM.Position);

			int spriteNumber;

			ROM.Seek(levelSpriteDefsLoc, SeekOrigin.Begin);

			spriteNumber = RomReadWord();

			//Reorganise the sprite data to be more useful in the situtations they're used
			bankSprites = new byte[6*spriteNumber];

			for(int i = 0; i < 5; i++)
				bankSpriteImages[i] = new Bitmap[spriteNumber];
			
			bankSpriteLinks = new bool[spriteNumber];
			bankSpritePalLines = new byte[spriteNumber];
			bankSpriteHShifts = new ushort[spriteNumber];
			bankSpriteVShifts = new ushort[spriteNumber];
			ROM.Read(bankSprites, 0, 6*spriteNumber);
			
			//Load the palettes
			ROM.Seek(levelPalettesLoc, SeekOrigin.Begin);
			
			byte b1 = 0;
			byte b2 = 0;

			//Read the ROM file, convert to .NET's palette representation, and store
			for(int i = 0; i < 32; i++){
				ColorPalette[] newPal = new ColorPalette[4];
				for(int j = 0; j < 4; j++){
					Bitmap tmp = new Bitmap(1,1,PixelFormat.Format4bppIndexed);
					newPal[j] = tmp.Palette;
					for(int k = 0; k < 16; k++){
						b1 = (byte)ROM.ReadByte();
						b2 = (byte)ROM.ReadByte();
						int alpha;
						if(k == 0)
							alpha = 0x00;
						else
							alpha = 0xFF;

						// Each palette entry is a 2-byte colour word with a nibble per channel,
						// scaled by 16 to 8 bits. Entry 0 of every line is transparent.
						newPal[j].Entries[k] = Color.FromArgb(alpha,(b2 & 0x0F)*16,b2 & 0xF0,(b1 & 0x0F)*16);
					}
					tmp.Dispose();
				}
				setPals[i] = newPal;
			}
			return numLevels;

		}

		///<summary>
		///Call when a level is loaded, after the displayer control is created with the correct width/height for the level.
		///</summary>
		///<param name="level">The number of the level in the level set to load</param>
		public void LoadLevel(int level){

			currLevel = (ushort)level;
			
			//Get the current header
			Array.Copy(levelHeaders, level*0x28, currHeader, 0, 0x28);
			// The stored headers come after the 2-byte level count and the 4-byte mappings
			// pointer, hence the 6 added here.
			currHeaderLoc = levelHeadersLoc + 0x6 + 0x28*level;
			

			//Get the location of the level, and the level's attributes
			xLength = (ushort)(levelHeaders[level*0x28 + 8]*256 + levelHeaders[level*0x28 + 9]);
			yLength = (ushort)(levelHeaders[level*0x28 + 10]*256 + levelHeaders[level*0x28 + 11]);

			startX = (ushort)(levelHeaders[level*0x28 + 12]*256 + levelHeaders[level*0x28 + 13]);
			startY = (ushort)(levelHeaders[level*0x28 + 14]*256 + levelHeaders[level*0x28 + 15]);

			backX = (ushort)(levelHeaders[level*0x28 + 24]*256 + levelHeaders[level*0x28 + 25]);
			backY = (ushort)(levelHeaders[level*0x28 + 26]*256 + levelHeaders[level*0x28 + 27]);
			
			FG128s = BG128s = 0;

			for(int i = 0; i < 4; i++){
				FG128s = FG128s*0x100 + levelHeaders[level*0x28 + 20 + i];
				BG128s = BG128s*0x100 + levelHeaders[level*0x28 + 36 + i];
				// These fields are shifted in place without being reset first, so their old values
				// only drop out because the 32-bit int overflows after four byte shifts.
				levelLoc = levelLoc*0x100 + levelHeaders[level*0x28 + 16 + i];
				bgLoc = bgLoc*0x100 + levelHeaders[level*0x28 + 32 + i];
				spriteLoc = spriteLoc*0x100 + levelHeaders[level*0x28 + 4 + i];
				spriteList = spriteList*0x100 + levelHeaders[level*0x28 + i];
				subHeaderLoc = subHeaderLoc*0x100 + levelHeaders[level*0x28 + 28 + i];
			}

			//Move the cursor to the block mapping for this level's foreground
			
			ROM.Seek(subHeaderLoc, SeekOrigin.Begin);

			ROM.Read(levelPals, 0, 5);
			ROM.ReadByte();
			ROM.ReadByte();
			surface = ROM.ReadByte() == 0;

			ROM.Seek(FG128s, SeekOrigin.Begin);		

			//Get all of the block mappings used in the foreground, decompress, and create bitmaps for them
			int tilecount = 0;
			ushort value = (ushort)RomReadWord();
			while(tilecount < 64 && value != 0xFFFF){
				FGvalues[tilecount] = value;
				value = (ushort)RomReadWord();

				FGtiles[tilecount] = new Image[5];

				long currentpos = ROM.Position;
				FGblocks[tilecount] = DecompressBlock(levelMappingsLoc, FGvalues[tilecount]);
				ROM.Seek(currentpos, SeekOrigin.Begin);

				

				for(int i = 0; i < 5; i++)
					FGtiles[tilecount][i] = new Bitmap(128,128);

				for(int i = 0; i < 256; i++){

					// Each cell is a 2-byte tile word: bit 7 priority, bits 5-6 palette line, bit
					// 4 vertical flip, bit 3 horizontal flip, and 11 bits of tile index.
					bool priority = (FGblocks[tilecount][i*2] & 0x80) != 0x00;
					bool h = (FGblocks[tilecount][i*2] & 0x08) != 0x00,
						v = (FGblocks[tilecount][i*2] & 0x10) != 0x00;
					byte palette = (byte)((FGblocks[tilecount][i*2] & 0x60) >> 5);
					int tile = ((FGblocks[tilecount][i*2] & 7) << 8) + FGblocks[tilecount][i*2 + 1];

					for(int j = 0; j < 5; j++){
						
						Image tmp;
						Graphics graphics = Graphics.FromImage(FGtiles[tilecount][j]);

						if(alltiles[tile] != null){
							tmp = (Bitmap)alltiles[tile].Clone();

							//For the given palette line, set that tile's palette
							tmp.Palette = setPals[levelPals[j]][palette];
							if(h && v)
								tmp.RotateFlip(RotateFlipType.Rotate180FlipNone);
							else if(h)
								tmp.RotateFlip(RotateFlipType.RotateNoneFlipX);
							else if(v)
								tmp.RotateFlip(RotateFlipType.Rotate180FlipX);

							graphics.DrawImage(tmp, (i%16)*8, (i/16)*8, 8, 8);
							tmp.Dispose();
						}

						// With shadow mode on, low-priority foreground cells are darkened to match
						// how they appear in the game.
						if(!priority && shadow_enabled)
							using(SolidBrush shade = new SolidBrush(Color.FromArgb(127, Color.Black)))
								graphics.FillRectangle(shade, (i%16)*8, (i/16)*8, 8, 8);
						graphics.Dispose();
					}
				}

				tilecount++;

			}

			fgCount = tilecount;

			// Unused slots get blank block data so that maptofile can write all 64.
			for(int i = tilecount; i < 64; i++){
				FGtiles[i] = null;
				FGblocks[i] = new byte[512];
				Array.Copy(blanktile, FGblocks[i], 512);
			}

			//Try and get the background block mappings

			ROM.Seek(BG128s, SeekOrigin.Begin);	

			tilecount = 0;

			for(int j = 0; j < 5; j++){
				BGblank[j] = new Bitmap(128, 128);
				Graphics graph = Graphics.FromImage(BGblank[j]);
				Color temp = Color.FromArgb(255, (setPals[levelPals[j]][0]).Entries[0]);
				graph.FillRectangle(new SolidBrush(temp), 0, 0, 128, 128);
								
			}

			// The background list also ends at 0xFFFF, or after 64 entries like the foreground.
			BGvalues[tilecount] = (ushort)RomReadWord();

			//Gather the block mappings used in the background
			while(tilecount < 64 && BGvalues[tilecount] != 0xFFFF){

				BGtiles[tilecount] = new Image[5];

				long currentpos = ROM.Position;
				BGblocks[tilecount] = DecompressBlock(levelMappingsLoc, BGvalues[tilecount]);
				ROM.Seek(currentpos, SeekOrigin.Begin);

				
				for(int j = 0; j < 5; j++){
					BGtiles[tilecount][j] = new Bitmap(128,128);

					Graphics graph = Graphics.FromImage(BGtiles[tilecount][j]);
					Color temp = Color.FromArgb(255, (setPals[levelPals[j]][0]).Entries[0]);

					graph.FillRectangle(new SolidBrush(temp), 0, 0, 128, 128);
					graph.Dispose();
				}

				for(int i = 0; i < 256; i++){

					bool h = (BGblocks[tilecount][i*2] & 0x08) != 0x00,
						v = (BGblocks[tilecount][i*2] & 0x10) != 0x00;
					byte palette = (byte)((BGblocks[tilecount][i*2] & 0x60) >> 5);
					int tile = ((BGblocks[tilecount][i*2] & 7) << 8) + BGblocks[tilecount][i*2 + 1];

					for(int j = 0; j < 5; j++){
						
						Image tmp;
						Graphics graphics = Graphics.FromImage(BGtiles[tilecount][j]);

						if(alltiles[tile] != null){
							tmp = (Bitmap)alltiles[tile].Clone();

							tmp.Palette = setPals[levelPals[j]][palette];
							if(h && v)
								tmp.RotateFlip(RotateFlipType.Rotate180FlipNone);
							else if(h)
								tmp.RotateFlip(RotateFlipType.RotateNoneFlipX);
							else if(v)
								tmp.RotateFlip(RotateFlipType.Rotate180FlipX);

							graphics.DrawImage(tmp, (i%16)*8, (i/16)*8, 8, 8);
							tmp.Dispose();
						}
						graphics.Dispose();
					}
				}

				tilecount++;

				if(tilecount < 64)
					BGvalues[tilecount] = (ushort)RomReadWord();

			}

			bgCount = tilecount;

			for(int i = tilecount; i < 64; i++){
				BGtiles[i] = null;
				BGblocks[i] = new byte[512];
				Array.Copy(blanktile, BGblocks[i], 512);
			}

			//Process the sprite links, test whether sprites overlap
			for(int i = 0; i < bankSpriteLinks.Length; i++){
				bankSpriteLinks[i] = (bankSprites[i*6] & 0x80) != 0x00;

				byte
					width = (byte)(((bankSprites[i*6] & 0x30) >> 4) + 1),
					height = (byte)(((bankSprites[i*6] & 0x0C) >> 2) + 1);

				bankSpriteVShifts[i] = (ushort)(((bankSprites[i * 6] & 0x01) << 8) + bankSprites[i * 6 + 1]);
				bankSpriteHShifts[i] = (ushort)((bankSprites[i * 6 + 4] << 8) + bankSprites[i * 6 + 5]);

				ushort tiles =
					(ushort)(((bankSprites[i * 6 + 2]&0x07) << 8) + bankSprites[i * 6 + 3]);
				bool h = (bankSprites[i * 6 + 2] & 0x08) != 0x00, v = (bankSprites[i * 6 + 2] & 0x10) != 0x00;
				bankSpritePalLines[i] = (byte)((bankSprites[i * 6 + 2] & 0x60) >> 5);

				for(int k = 0; k < 4; k++){
					Bitmap bank = new Bitmap(width*8, height*8);
					Graphics graph = Graphics.FromImage(bank);

					

					for(tilecount = 0; tilecount < width*height; tilecount++){

						if(alltiles[tiles + tilecount] == null)
							continue;
						Image tmp = (Bitmap)alltiles[tiles + tilecount].Clone();
						tmp.Palette = setPals[levelPals[k]][bankSpritePalLines[i]];
						// Sprite tiles run column by column, so tile n sits at column n/height and
						// row n%height.
						graph.DrawImage(tmp, (tilecount/height)*8, (tilecount%height)*8);
						tmp.Dispose();
					}
					graph.Dispose();

					if(h && v)
						bank.RotateFlip(RotateFlipType.Rotate180FlipNone);
					else if(h)
						bank.RotateFlip(RotateFlipType.RotateNoneFlipX);
					else if(v)
						bank.RotateFlip(RotateFlipType.Rotate180FlipX);

					bankSpriteImages[k][i] = bank;

				}
			}

			// A run of linked sprites is merged from the end backwards, so each image grows to
			// contain all the ones after it. The loop then skips past the whole run.
			for(int i = 0; i < bankSpriteLinks.Length; i++){
				//Links are broken into block of sprites
				if(bankSpriteLinks[i]){
					tilecount = 0;
					while(((i + tilecount) < bankSpriteLinks.Length) && bankSpriteLinks[i + tilecount]){
						tilecount++;
					}

					int total = tilecount;

					tilecount--;

					while(tilecount >= 0){
						for(int k = 0; k < 4; k++){

							int xmin, xmin2, ymin, ymin2;
							int mergedWidth, mergedHeight;

							xmin = xmin2 = ymin = ymin2 = 1024;
							for(int loop = tilecount; loop <= total; loop++){
								if(loop > tilecount){
									if(bankSpriteHShifts[i+loop] < xmin2){
										xmin2 = bankSpriteHShifts[i+loop];
									}
									if(bankSpriteVShifts[i + loop] < ymin2){
										ymin2 = bankSpriteVShifts[i + loop];
									}

								}
								if(bankSpriteHShifts[i+loop] < xmin){
									xmin = bankSpriteHShifts[i+loop];
								}
								if(bankSpriteVShifts[i+loop] < ymin){
									ymin = bankSpriteVShifts[i+loop];
								}
							}

							// The merged size spans from the smallest offset in the group to the
							// farther right or bottom edge of this sprite and the next one.
							if(bankSpriteHShifts[i + tilecount] + bankSpriteImages[0][i + tilecount].Width
								> bankSpriteHShifts[i + tilecount + 1] + bankSpriteImages[0][i + tilecount + 1].Width)
								mergedWidth =
									bankSpriteHShifts[i + tilecount] + bankSpriteImages[0][i + tilecount].Width - xmin;
							else
								mergedWidth =
									bankSpriteHShifts[i + tilecount + 1] + bankSpriteImages[0][i + tilecount + 1].Width - xmin;
							if(bankSpriteVShifts[i + tilecount] + bankSpriteImages[0][i + tilecount].Height
								> bankSpriteVShifts[i + tilecount + 1] + bankSpriteImages[0][i + tilecount + 1].Height)
								mergedHeight =
									bankSpriteVShifts[i + tilecount] + bankSpriteImages[0][i + tilecount].Height - ymin;
							else
								mergedHeight =
									bankSpriteVShifts[i + tilecount + 1] + bankSpriteImages[0][i + tilecount + 1].Height - ymin;

							Bitmap nextimg = new Bitmap(mergedWidth, mergedHeight);

							Graphics g = Graphics.FromImage(nextimg);

							g.DrawImage(bankSpriteImages[k][i + tilecount + 1], xmin2 - xmin, ymin2 - ymin);
							g.DrawImage(bankSpriteImages[k][i + tilecount], bankSpriteHShifts[i + tilecount] - xmin,
									bankSpriteVShifts[i + tilecount] - ymin);

							bankSpriteImages[k][i + tilecount] = nextimg;

						}

						tilecount--;
					}
					i += total;

				}
			}
		}

		/// <summary>
		/// Writes the most recently loaded level area (foreground or background) to the ROM
		/// </summary>
		/// <param name="array">Byte array to write to the ROM</param>
		/// <param name="bg">Whether to write the background instead of the foreground</param>
		public void WriteArray(byte[] array, bool bg){

			if(!bg){
				ROM.Seek(levelLoc, SeekOrigin.Begin);
				// The write length is taken from the current dimensions, so a size changed with
				// setX or setY moves where the write ends.
				ROM.Write(array,0,xLength*yLength);
			}
            else{
                ROM.Seek(bgLoc, SeekOrigin.Begin);
				ROM.Write(array,0,backX*backY);
            }
		}

		public void WriteProperties(byte[] array){
			ROM.Seek(subHeaderLoc,SeekOrigin.Begin);
			ROM.Write(array,0,8);

			ROM.Seek(currHeaderLoc, SeekOrigin.Begin);
			ROM.Write(currHeader, 0, 0x28);
			// currHeader is copied back into the cached headers so that reloading the level sees
			// the edits.
			Array.Copy(currHeader, 0, levelHeaders, currLevel*0x28, 0x28);
			Array.Copy(levelHeaders, currLevel*0x28, currHeader, 0, 0x28);
		}

		public void fixCheckSum(){
			ROM.Seek(0x200,SeekOrigin.Begin);
			int currSum = 0;
			while(ROM.Position < ROM.Length){
				// The checksum sums big-endian 16-bit words from 0x200 to the end of the file and
				// keeps the low 16 bits. It is stored big-endian at 0x18E in the header.
				currSum += (ROM.ReadByte()*256 + ROM.ReadByte())&0xFFFF;
			}
			ROM.Seek(0x18E,SeekOrigin.Begin);
			ROM.WriteByte((byte)((currSum&0xFF00)/0x100));
			ROM.WriteByte((byte)(currSum&0xFF));
		}

		#endregion

		#region Various getters and setters for level attributes, ROM properties, various image parts

		public ushort getX() {
			return xLength; 
		}

		public void setX(ushort newX) {
			xLength = newX;
			currHeader[8] = (byte)(newX/256); currHeader[9] = (byte)(newX&0xFF);
		}		

		public ushort getY() { 
			return yLength; 
		}

		public void setY(ushort newY) { 
			yLength = newY;
			currHeader[10] = (byte)(newY/256); currHeader[11] = (byte)(newY&0xFF);
		}

		public ushort getBackX() { 
			return backX; 
		}

		public void setBackX(ushort newBackX) { 
			backX = newBackX;
			currHeader[24] = (byte)(newBackX/256); currHeader[25] = (byte)(newBackX&0xFF);

		}

		public ushort getBackY() {
			return backY; 
		}

		public void setBackY(ushort newBackY) { 
			backY = newBackY;
			currHeader[26] = (byte)(newBackY/256); currHeader[27] = (byte)(newBackY&0xFF);

		}

		public ushort getStartX() { return startX; }
		
		public void setStartX(ushort newStartX) {
			startX = newStartX;
			currHeader[12] = (byte)(newStartX/256); currHeader[13] = (byte)(newStartX&0xFF);
		}

		public ushort getStartY() { return startY; }
		
		public void setStartY(ushort newStartY) {
			startY = newStartY;
			currHeader[14] = (byte)(newStartY/256); currHeader[15] = (byte)(newStartY&0xFF);

		}

		public bool waterSurface(){ return surface; }

		///<summary>
		///Gets a copy of the foreground tile image for the number and depth specified
		///</summary>
		public Image getFGTile(int number, int depth) {

			// Under the surface the depth is moved up by 10, which always picks the last shade.
			if(!surface)
				depth += 10;

			int depthval = 0;
			if(depth < 2)
				depthval = 0;
			else if(depth < 4)
				depthval = 1;
			else if(depth < 9)
				depthval = 2;
			else depthval = 3; 

			//Any errors, return null
			if(number == 255 || (number&63) >= FGtiles.Length || FGtiles[number&63] == null)
				return null;

			Image tmp = (Image)FGtiles[number&63][depthval].Clone();

			//Rotate the Image to the correct orientation
			if((number & 0x80) != 0){

				tmp.RotateFlip(RotateFlipType.RotateNoneFlipX);

			}
			if((number & 0x40) != 0){
				tmp.RotateFlip(RotateFlipType.Rotate180FlipX);
			}
			return tmp;

		}

		///<summary>
		///Gets a copy of the background tile image for the number and depth specified
		///</summary>
		public Image getBGTile(int number, int depth) {

			if(!surface)
				depth += 10;

			int depthval = 0;
			if(depth < 2)
				depthval = 0;
			else if(depth < 4)
				depthval = 1;
			else if(depth < 9)
				depthval = 2;
			else depthval = 3; 

			//Any errors, return the blank background image
			if(number == 255 || (number&63) >= BGtiles.Length || BGtiles[number&63] == null)
				return BGblank[depthval];

			Image tmp = (Image)BGtiles[number&63][depthval].Clone();

			if((number & 0x80) != 0)
				tmp.RotateFlip(RotateFlipType.RotateNoneFlipX);
			if((number & 0x40) != 0)
				tmp.RotateFlip(RotateFlipType.Rotate180FlipX);
			return tmp;
		}

		public Image getSprite(int number, int depth) {
			if(!surface)
				depth += 10;

			int depthval = 0;
			if(depth < 2)
				depthval = 0;
			else if(depth < 4)
				depthval = 1;
			else if(depth < 9)
				depthval = 2;
			else depthval = 3; 

			// Sprite numbers start at 0x81; 0x80 and below give a blank 1x1 image.
			if(number <= 0x80 || (number - 0x80) >= bankSpriteLinks.Length)
				return new Bitmap(1,1);

			return bankSpriteImages[depthval][number - 0x80];
		}

		public int getFGTileCount() {
			return fgCount; 
		}

		public int getBGTileCount() {
			return bgCount; 
		}
		#endregion

		public void Close(){ ROM.Close(); }

		//returns loaded game version (returns 'f' for failure)
		public char getVersion(){
			if(!good)
				return 'f';
			else if(jVersion)
				return 'j';
			else if(bVersion)
				return 'b';
			else return 'u';
		}

		public void ReadLevel(byte[] levelArray){
			ROM.Seek(levelLoc,SeekOrigin.Begin);
			ROM.Read(levelArray, 0, xLength*yLength);
		}

		public void maptofile(){

			try{
				FileStream fileout = File.Create("test.dat");
				
				BinaryWriter fbon = new BinaryWriter(fileout);

				for(int i = 0; i < 64; i++)
					fbon.Write(FGblocks[i]);

				for(int i = 0; i < 64; i++)
					fbon.Write(BGblocks[i]);


				fileout.Close();
			}
			catch(Exception){

			}

		}

		/// <summary>
		/// Reads the sprite/object information for the current level
		/// </summary>
		/// <returns>An array of offsets telling where each object block starts</returns>
		public ushort[] ReadObjects(){

			ushort[] returnVal = new ushort[xLength*yLength];

			ROM.Seek(spriteLoc,SeekOrigin.Begin);

			// Each level cell has a 16-bit offset into the object list, and 0xFFFF means the cell
			// has no objects.
			for(int i = 0; i < xLength*yLength; i++){
				returnVal[i] = (ushort)((ROM.ReadByte()<<8) + ROM.ReadByte());
			}

			objSet = new byte[xLength*yLength][][];

			for(int i = 0; i < xLength*yLength; i++){

				if(returnVal[i] != 0xFFFF){
					ROM.Seek(spriteList + returnVal[i],SeekOrigin.Begin);
					byte objects = (byte)ROM.ReadByte();
					objSet[i] = new byte[objects][];
					byte currObj = 0;
					for(int j = 0; j < objects; j++){
						currObj = (byte)ROM.ReadByte();
						// An unknown object type reads 5 bytes and ends the cell's list by pushing
						// j past any count.
						if(currObj < objLengths.Length){
							objSet[i][j] = new byte[objLengths[currObj]];
							objSet[i][j][0] = currObj;
							ROM.Read(objSet[i][j],1,objLengths[currObj]-1);
						}
						else {
							objSet[i][j] = new byte[5];
							objSet[i][j][0] = currObj;
							ROM.Read(objSet[i][j],1,4);
							j = 0x100;
						}
					}
				}
				else objSet[i] = null;
			}

			return returnVal;
		}

		public byte[][] ReadObj(int Loc){
			return objSet[Loc];			
		}

		public byte[] ReadMisc(){

			byte[] values = new byte[8];

			ROM.Seek(subHeaderLoc,SeekOrigin.Begin);
			ROM.Read(values,0,8);

			return values;

		}

		public void ReadBG(byte[] levelArray){
			ROM.Seek(bgLoc,SeekOrigin.Begin);
			ROM.Read(levelArray, 0, backX*backY);
		}

		public ColorPalette[][] GetPalettes(){
			return setPals;
		}


		/// <summary>
		/// Decompresses a block mapping and returns it
		/// </summary>
		/// <param name="addr">The address of the block mappings</param>
		/// <param name="offs">The offset from the above to get to the block we're interested in</param>
		public byte[] DecompressBlock(long addr, int offs){
			ROM.Seek(addr + offs, SeekOrigin.Begin);

			byte[] ret = new byte[512];

			int singleBlock = RomReadWord();

			// A leading zero word marks an uncompressed block of 512 raw bytes.
			if(singleBlock == 0x0000){
				ROM.Read(ret, 0, 512);
				return ret;
			}
			//else decompress

			byte currByte = 0;
			// In the block format, a negative count byte n repeats the next byte 1-n times, and a
			// count n of zero or more copies n+1 literal bytes. Even and odd bytes are stored as
			// two separate streams.
			sbyte currVal = -1;
			for(int odd = 0; odd < 2; odd++){
				currVal = -1;
				for(int i = odd; i < 512; i+= 2){
					currVal = (sbyte)ROM.ReadByte();
					if(currVal < 0){
						
						currByte = (byte)ROM.ReadByte();
						while(i < 512 && currVal < 1){
							currVal++;
							ret[i] = currByte;
							i += 2;
						}
						// The run loops step i past the last byte written; stepping back 2 cancels
						// the for-loop's own increment.
						i-=2;
					}
					else {
						while(currVal >= 0 && i<512){
							currVal--;
							ret[i] = (byte)ROM.ReadByte();
							i += 2;
						}
						i-=2;
					}
				}
			}
			return ret;
		}

		/// <summary>
		/// Produces the format that DecompressBlock reads. The first pass splits the even bytes,
		/// then the odd bytes, into runs of equal values of at most 129, with runLengths holding the
		/// run length minus one.
		/// </summary>
		public static byte[] CompressBlock(byte[] block){

			byte[] runValues = new byte[512];
			byte[] runLengths = new byte[512];

			ArrayList compData = new ArrayList();
			ArrayList literals = new ArrayList();
			int total = 0;
			byte currByte = 0;
			int buffTotal = 0;
			int half = 0;

			for(int i = 0; i < 2; i++){
				for(int j = i; j < 512; j += 2){

					//case 1 : need to init currByte
					if(j < 2)
						currByte = block[j];
						//case 2: if current byte != arraybyte, start another buffer
					else if(block[j] != currByte || buffTotal == 128){
						runValues[total] = currByte;
						runLengths[total] = (byte)buffTotal;
						total++;

						currByte = block[j];
						buffTotal = 0;
					}
					//case 3: byte == currByte, extend the current run
					else {	buffTotal++;	}
				}
				runValues[total] = currByte;
				runLengths[total] = (byte)buffTotal;

				buffTotal = 0;
				total++;
				if(i == 0)
					half = total;

			}

			buffTotal = 0;

			//A non-zero word marks the compressed form
			compData.Add((byte)0x00);compData.Add((byte)0x01);

			//We'll either have to write data to compressed block or literal data to the buffer
			//Literal bytes are gathered in a buffer and written as one block before the next run

			for(int i = 0; i < total; i++){
				//In each case we could either write the latest part as literal data or store in rle format
				//we only use rle format if it would save space

				//A literal stretch holds at most 128 bytes, and the even bytes' stretch ends with them
				if(buffTotal != 0 && (buffTotal + runLengths[i] >= 128 || i == half)){
					compData.Add((byte)(buffTotal-1));
					compData.AddRange(literals);
					literals = new ArrayList();
					buffTotal = 0;
				}

				if(runLengths[i] > 0){ //split literal into a new one
					// A run of two bytes next to literals costs as much as two literals, so it is
					// added to the literal buffer to avoid an extra count byte.
					if(runLengths[i] == 1){//only viable to split runlength pairs
						//if one of the surrounding numbers is rle we don't do it
						if(runLengths[i+1] == 0 || (i > 0 && runLengths[i-1] == 0)){//neighbouring byte is a literal
							//so we append to the literal buffer and continue
							literals.Add(runValues[i]);
							literals.Add(runValues[i]);
							buffTotal+=2;
							continue;
						}
					}
					//if we've split a literal
					if(buffTotal != 0){
						//write it to the data
						compData.Add((byte)(buffTotal-1));
						compData.AddRange(literals);
						//reset buffer
						literals = new ArrayList();
						buffTotal = 0;
					}
					//else output to array
					compData.Add((byte)-runLengths[i]);
					compData.Add(runValues[i]);
				}
				else { //otherwise add data to the buffer
					literals.Add(runValues[i]);
					buffTotal++;
				}
			}

			if(buffTotal > 0){
				compData.Add((byte)(buffTotal-1));
				compData.AddRange(literals);
			}

			// If compression gives no saving over the 514-byte raw form, a zero word plus the raw
			// block is written instead.
			if(compData.Count >= 514){
				compData = new ArrayList(514);
				compData.Add((byte)0x00);compData.Add((byte)0x00);
				compData.AddRange(block);
			}
			
			return ((byte[])compData.ToArray(typeof(byte)));

		}

		#region Functions to convert ROM data to usable data

		/// <summary>
		/// Decompresses the level's 8x8 tiles given in the ROM and builds the tile bitmaps
		/// </summary>
		/// <param name="addr">The address of the compressed tile data</param>
		/// <returns>A byte array containing the decompressed tile data</returns>
		public byte[] DecompressGfx(int addr){

			ROM.Seek(addr,SeekOrigin.Begin);

			byte[] buffer = new byte[4096];
			byte currByte = 0;
			int tiledata = 0;
			byte controlByte = 0;
			// The compressed size is read little-endian, unlike the big-endian RomReadWord and
			// RomReadInt.
			int compSize = ROM.ReadByte() + ROM.ReadByte()*256 + ROM.ReadByte()*65536 + ROM.ReadByte()*16777216;
			// The output holds at most 64KB; anything larger will not fit in tempBuffer.
			byte[] tempBuffer = new byte[65536];
			int uncompPos = 0;

			int count = 4;

			controlByte = (byte)ROM.ReadByte();
			// Only the high four bits of the first control byte are used, so the loop starts at
			// count 4 and the first group holds four items.
			controlByte = (byte)(controlByte >> 4);
			buffer[4092] = (byte)ROM.ReadByte(); buffer[4093] = (byte)ROM.ReadByte(); buffer[4094] = (byte)ROM.ReadByte(); buffer[4095] = (byte)ROM.ReadByte();
			int arrSize = buffer[4093]*256 + buffer[4092];
			int offset = buffer[4095]*256 + buffer[4094];

			// The 5 bytes just read (control byte plus two 16-bit values) count against the
			// compressed size.
			compSize -= 5;

			while(compSize > 0){
				for(; count < 8; count++){

					// A set control bit means one literal byte and a clear bit means a two-byte
					// back reference, taken from the low bit upward.
					if((controlByte & 1) == 1){
						currByte = (byte)ROM.ReadByte();
						buffer[tiledata++] = currByte;
						compSize--;
					}
					else {
						ushort source = (byte)ROM.ReadByte();
						byte next = (byte)ROM.ReadByte();
						// A back reference takes 12 bits of source position, the high nibble of
						// the second byte over the first byte, biased by 14 and wrapped into the
						// 4096-byte window. The low nibble plus 3 is the copy length, so a
						// reference copies 3 to 18 bytes.
						source = (ushort)((((next & 0xF0)<<4) + source + 14) & 0xFFF);
						next = (byte)((next & 0x0F) + 3);
						compSize-=2;
						while(next > 0){
							// Source and destination share the ring buffer, so a copy may read
							// bytes it has just written. Whenever the buffer fills, its 4096 bytes
							// are flushed to tempBuffer before the index wraps.
							buffer[tiledata++] = buffer[source++];
							if(tiledata == 4096){
								Array.Copy(buffer, 0, tempBuffer, uncompPos, 4096);
								uncompPos += 4096;
								tiledata %= 4096;
							}
							source %= 4096;
							next--;
						}
					}
					if(tiledata == 4096){
						Array.Copy(buffer, 0, tempBuffer, uncompPos, 4096);
						uncompPos += 4096;
					}
					tiledata %= 4096;

					controlByte = (byte)(controlByte >> 1);
				}
				controlByte = (byte)ROM.ReadByte();
				count = 0;
				compSize--;

			}



			Array.Copy(buffer, 0, tempBuffer, uncompPos, tiledata);
			tiledata = 0;

			for(int j = 0; j < 2048; j++){

				// When j reaches the current offset, the next 4-byte record gives a skip count and
				// the next offset, both little-endian; the skipped tile numbers keep whatever
				// bitmap they held before. The skip is taken only if it stays below 2048.
				if(j == offset && j + (tempBuffer[tiledata+1]*256 + tempBuffer[tiledata]) < 2048){
					offset = tempBuffer[tiledata+3]*256 + tempBuffer[tiledata+2];
					arrSize = tempBuffer[tiledata+1]*256 + tempBuffer[tiledata];
					j += arrSize;
					offset += j;
					tiledata += 4;
				}

				alltiles[j] = new Bitmap(8,8,PixelFormat.Format4bppIndexed);

				BitmapData data = alltiles[j].LockBits(new Rectangle(0,0,8,8), 
												ImageLockMode.ReadWrite,
												PixelFormat.Format4bppIndexed);

				// Each 8x8 tile at 4 bits per pixel is 32 bytes, so tile j reads bytes tiledata to
				// tiledata+31 of the decompressed data.
				Marshal.Copy(tempBuffer, tiledata, data.Scan0, 32);

				alltiles[j].UnlockBits(data);

				tiledata += 32;
			

			}
			return tempBuffer;

		}



		private short RomReadWord(){
			return (short)((ROM.ReadByte() << 8)+ROM.ReadByte());
		}

		private int RomReadInt(){
			return ((ROM.ReadByte() << 24) + (ROM.ReadByte() << 16) + (ROM.ReadByte() << 8)+ROM.ReadByte());
		}

		#endregion

		~DataFunctions(){

			if(ROM!=null) ROM.Close();

		}


//End of class
	}


//End of namespace
}

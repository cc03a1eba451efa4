/*
 * Exercises DataFunctions against ROM images that SyntheticRom builds fresh for each test, so no
 * test sees another's writes. Most tests go through Open, which loads level set 0 and then a
 * level, because the level getters, block drawers and layout readers work on that loaded state.
 * Tests that need only the release ID, the checksum or the block codec construct DataFunctions
 * directly. Tests that edit ROM bytes do so on disk before opening, and they call Close before the
 * file is reopened or read back.
 */
using System;
using System.Drawing;
using System.IO;
using WindowsApplication1;
using Xunit;

public class DataFunctionsTests {

	/// <summary>
	/// Loads the set before the level, in that order; level 1 is the synthetic level with no
	/// foreground blocks.
	/// </summary>
	static DataFunctions Open(string file, int level = 0) {
		DataFunctions data = new DataFunctions(file, "");
		data.LoadLevelSet(0);
		data.LoadLevel(level);
		return data;
	}

	/// <summary>
	/// Pixel reads need a Bitmap, and the cast throws if an image of another kind comes back.
	/// </summary>
	static Color Pixel(Image image, int x, int y) {
		return ((Bitmap)image).GetPixel(x, y);
	}

	/// <summary>
	/// Compares packed ARGB integers rather than Color values, since Color equality also weighs
	/// whether a colour is named; Same(127, 0, 0, 0, c) passes only for black at half alpha.
	/// </summary>
	static void Same(int a, int r, int g, int b, Color c) {
		Assert.Equal(Color.FromArgb(a, r, g, b).ToArgb(), c.ToArgb());
	}

	[Fact]
	public void TellsTheRelease() {
		// The letters are concatenated in ID order, so the last ID must give 'f', the letter the
		// example program rejects.
		string[] ids = { "GM G-4106  -00", "GM MK-1042 -00", "GM MK-1042 -01", "GM MK-1042 -02" };
		string versions = "";
		foreach(string id in ids) {
			DataFunctions data = new DataFunctions(SyntheticRom.Write(id), "");
			versions += data.getVersion();
			data.Close();
		}
		Assert.Equal("jubf", versions);
	}

	[Fact]
	public void LoadsTheLevelSet() {
		DataFunctions data = new DataFunctions(SyntheticRom.Write(), "");
		// The count matches the first word of the level header table, which SyntheticRom sets to
		// 2.
		Assert.Equal(2, data.LoadLevelSet(0));

		Same(0, 64, 0, 0, data.GetPalettes()[1][0].Entries[0]);
		Same(255, 224, 0, 32, data.GetPalettes()[1][0].Entries[1]);
		Same(255, 160, 32, 224, data.GetPalettes()[3][2].Entries[5]);

		// The stream's literals and back references give tiles 0 and 1, then the skip record
		Assert.Equal(0x11, data.level8x8s[63]);
		Assert.Equal(new byte[] { 1, 0, 0xFF, 0xFF, 0x22 }, new ArraySegment<byte>(data.level8x8s, 64, 5));
		Assert.Equal(data.alltiles[0].Palette.Entries[0], Pixel(data.alltiles[0], 7, 7));
		Assert.Equal(data.alltiles[1].Palette.Entries[1], Pixel(data.alltiles[1], 7, 7));
		// Tile 2, covered by the skip record, is never built, so its slot stays null while tile 3
		// is still filled.
		Assert.Null(data.alltiles[2]);
		Assert.Equal(data.alltiles[3].Palette.Entries[2], Pixel(data.alltiles[3], 0, 0));
		data.Close();
	}

	[Fact]
	public void LoadsALevel() {
		DataFunctions data = Open(SyntheticRom.Write());
		// The expected values are the words SyntheticRom writes at offsets 8 and 24 of each level
		// header.
		Assert.Equal(new int[] { 4, 3, 2, 2, 0x123, 0x456 },
			new int[] { data.getX(), data.getY(), data.getBackX(), data.getBackY(), data.getStartX(), data.getStartY() });
		Assert.True(data.waterSurface());
		Assert.Equal(2, data.getFGTileCount());
		Assert.Equal(2, data.getBGTileCount());
		data.Close();

		// A foreground cell or a sprite on the skipped tile 2 is left blank
		string file = SyntheticRom.Write();
		byte[] rom = File.ReadAllBytes(file);
		// Points foreground block 0 at block C, whose cells all use tile 2, and moves sprite 1's
		// first tile to tile 2.
		SyntheticRom.Put(rom, 0x23000, 0x02, 0x0E, 0xFF, 0xFF);
		SyntheticRom.Put(rom, 0x1300B, 2);
		File.WriteAllBytes(file, rom);
		data = Open(file);
		// A cell whose tile is missing draws as half-alpha black in a block, but as fully
		// transparent in a sprite, while the sprite's second tile still draws.
		Same(127, 0, 0, 0, Pixel(data.getFGTile(0, 0), 0, 0));
		Assert.Equal(0, Pixel(data.getSprite(0x81, 0), 0, 0).A);
		Assert.Equal(255, Pixel(data.getSprite(0x81, 0), 8, 0).A);
		data.Close();
	}

	[Fact]
	public void DrawsForegroundBlocks() {
		DataFunctions data = Open(SyntheticRom.Write());
		// Block 0: cell 0 is tile 1 at high priority, cell 1 tile 1 at low priority
		Same(255, 224, 0, 0, Pixel(data.getFGTile(0, 0), 0, 0));
		// Only the row argument changes here, and it changes the palette: row 9 gives blue 96
		// where row 0 gives 0.
		Same(255, 224, 0, 96, Pixel(data.getFGTile(0, 9), 7, 7));
		// Low-priority cells come out dimmed, so only a range is asserted for red, with green and
		// blue kept at 0.
		Color shaded = Pixel(data.getFGTile(0, 0), 8, 0);
		Assert.InRange(shaded.R, 96, 128);
		Same(255, shaded.R, 0, 0, shaded);
		// Bits 0x80 and 0x40 mirror the block horizontally and vertically, moving the top-left
		// cell to the far corners.
		Same(255, 224, 0, 0, Pixel(data.getFGTile(0x80, 0), 127, 0));
		Same(255, 224, 0, 0, Pixel(data.getFGTile(0x40, 0), 0, 127));
		Same(255, 224, 0, 0, Pixel(data.getFGTile(0xC0, 0), 127, 127));
		// Block 1 was compressed: every cell tile 3, cell 0 at high priority
		Same(255, 0, 224, 64, Pixel(data.getFGTile(1, 5), 0, 0));
		Assert.InRange(Pixel(data.getFGTile(1, 5), 127, 127).G, 96, 128);
		// A block number of 255 or one past the loaded count gives null.
		Assert.Null(data.getFGTile(255, 0));
		Assert.Null(data.getFGTile(2, 0));
		data.Close();
	}

	[Fact]
	public void DrawsBackgroundBlocks() {
		DataFunctions data = Open(SyntheticRom.Write());
		Same(255, 0, 224, 32, Pixel(data.getBGTile(0, 2), 127, 127));
		Same(255, 64, 0, 0, Pixel(data.getBGTile(1, 0), 16, 0));
		Same(255, 224, 0, 0, Pixel(data.getBGTile(0x81, 0), 127, 0));
		// Unlike the foreground, a background block number that is out of range still gives an
		// image filled with colour (64, 0, 0).
		Same(255, 64, 0, 0, Pixel(data.getBGTile(255, 0), 0, 0));
		Same(255, 64, 0, 0, Pixel(data.getBGTile(2, 0), 0, 0));
		data.Close();
	}

	[Fact]
	public void LoadsSixtyFourBackgroundBlocks() {
		DataFunctions data = Open(SyntheticRom.Write(), 1);
		Assert.Equal(0, data.getFGTileCount());
		Assert.Equal(64, data.getBGTileCount());
		// Blocks 0-62 use only the skipped tile 2; block 63 is block A
		Same(255, 64, 0, 0, Pixel(data.getBGTile(62, 0), 0, 0));
		Same(255, 224, 0, 0, Pixel(data.getBGTile(63, 0), 0, 0));
		data.Close();
	}

	[Fact]
	public void DrawsSprites() {
		DataFunctions data = Open(SyntheticRom.Write());
		Image single = data.getSprite(0x81, 0);
		Assert.Equal(new Size(16, 8), single.Size);
		Same(255, 224, 0, 0, Pixel(single, 8, 0));
		// Sprite 2 links to sprite 3, drawn 8 pixels right and down
		Image linked = data.getSprite(0x82, 2);
		// The linked piece's 8-pixel offset grows the image to 16x16, and pixels that neither tile
		// covers stay transparent.
		Assert.Equal(new Size(16, 16), linked.Size);
		Same(255, 224, 0, 32, Pixel(linked, 0, 0));
		Same(255, 0, 224, 32, Pixel(linked, 8, 8));
		Assert.Equal(0, Pixel(linked, 8, 0).A);
		// Sprite 0x80 yields a 1x1 image.
		Assert.Equal(new Size(1, 1), data.getSprite(0x80, 0).Size);
		data.Close();
	}

	[Fact]
	public void ReadsLayouts() {
		DataFunctions data = Open(SyntheticRom.Write());
		byte[] fg = new byte[12], bg = new byte[4];
		data.ReadLevel(fg);
		data.ReadBG(bg);
		// The buffers are sized width times height, 4x3 for the foreground and 2x2 for the
		// background.
		Assert.Equal(new byte[] { 0x00, 0x01, 0x80, 0x41, 0xFF, 0x00, 0x01, 0x00, 0x01, 0x01, 0x00, 0xC0 }, fg);
		Assert.Equal(new byte[] { 0x00, 0x01, 0x01, 0x00 }, bg);
		data.Close();
	}

	[Fact]
	public void ReadsObjects() {
		DataFunctions data = Open(SyntheticRom.Write());
		ushort[] offsets = data.ReadObjects();
		// Each foreground cell has one offset, and 0xFFFF marks a cell with no objects.
		Assert.Equal(12, offsets.Length);
		Assert.Equal(new ushort[] { 0, 0x10, 0xFFFF }, new ArraySegment<ushort>(offsets, 0, 3));
		byte[][] cell0 = data.ReadObj(0), cell1 = data.ReadObj(1);
		Assert.Equal(new byte[] { 1, 0xAA, 0xBB }, cell0[0]);
		Assert.Equal(new byte[] { 2, 1, 2, 3, 4 }, cell0[1]);
		Assert.Equal(new byte[] { 1, 0xCC, 0xDD }, cell1[0]);
		// The unknown type 0x60 comes back with four bytes after it, and the list ends there,
		// leaving the third slot null.
		Assert.Equal(new byte[] { 0x60, 9, 9, 9, 9 }, cell1[1]);
		Assert.Null(cell1[2]);
		Assert.Null(data.ReadObj(2));
		data.Close();
	}

	[Fact]
	public void ReadsMisc() {
		DataFunctions data = Open(SyntheticRom.Write());
		Assert.Equal(new byte[] { 0, 1, 2, 3, 4, 0x12, 0x34, 0 }, data.ReadMisc());
		data.Close();
	}

	[Fact]
	public void WritesLayouts() {
		DataFunctions data = Open(SyntheticRom.Write());
		byte[] fg = { 9, 8, 7, 6, 5, 4, 3, 2, 1, 0, 1, 2 }, bg = { 4, 3, 2, 1 };
		// The bool picks the background layout; reading both back shows that neither write spills
		// into the other.
		data.WriteArray(fg, false);
		data.WriteArray(bg, true);
		byte[] fgBack = new byte[12], bgBack = new byte[4];
		data.ReadLevel(fgBack);
		data.ReadBG(bgBack);
		Assert.Equal(fg, fgBack);
		Assert.Equal(bg, bgBack);
		data.Close();
	}

	[Fact]
	public void WritesProperties() {
		string file = SyntheticRom.Write();
		DataFunctions data = Open(file);
		data.setX(5); data.setY(6); data.setBackX(7); data.setBackY(8); data.setStartX(0x0910); data.setStartY(0x1112);
		data.WriteProperties(new byte[] { 4, 3, 2, 1, 0, 0x56, 0x78, 1 });
		data.Close();

		// The values are checked only after Close and a fresh Open, so they must have reached the
		// file.
		data = Open(file);
		Assert.Equal(new int[] { 5, 6, 7, 8, 0x0910, 0x1112 },
			new int[] { data.getX(), data.getY(), data.getBackX(), data.getBackY(), data.getStartX(), data.getStartY() });
		Assert.Equal(new byte[] { 4, 3, 2, 1, 0, 0x56, 0x78, 1 }, data.ReadMisc());
		Assert.False(data.waterSurface());
		data.Close();
	}

	[Fact]
	public void FixesTheChecksum() {
		string file = SyntheticRom.Write();
		DataFunctions data = new DataFunctions(file, "");
		data.fixCheckSum();
		data.Close();
		byte[] rom = File.ReadAllBytes(file);
		int sum = 0;
		// The checksum is the 16-bit sum of big-endian words from 0x200 to the end; for example,
		// words 0x0102 and 0x0304 sum to 0x0406.
		for(int i = 0x200; i < rom.Length; i += 2)
			sum += rom[i]*256 + rom[i + 1];
		// A zero sum would let an untouched 0x18E pass, so the sum must be nonzero.
		Assert.NotEqual(0, sum & 0xFFFF);
		Assert.Equal(new byte[] { (byte)(sum >> 8), (byte)sum }, new ArraySegment<byte>(rom, 0x18E, 2));
	}

	[Fact]
	public void WritesBlockMappingsToFile() {
		DataFunctions data = Open(SyntheticRom.Write());
		string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
		string before = Environment.CurrentDirectory;
		// maptofile writes test.dat to the current directory, so the test runs it inside a
		// temporary folder and then restores the old directory.
		Environment.CurrentDirectory = folder;
		data.maptofile();
		Environment.CurrentDirectory = before;
		data.Close();

		byte[] blocks = File.ReadAllBytes(Path.Combine(folder, "test.dat"));
		// The file holds 128 blocks of 512 bytes each, one word per cell; blocks 64 and 65 match
		// background blocks 0 and 1.
		Assert.Equal(128*512, blocks.Length);
		Assert.Equal(new byte[] { 0x80, 0x01, 0x00, 0x01 }, new ArraySegment<byte>(blocks, 0, 4));
		Assert.Equal(new byte[] { 0x80, 0x03, 0x00, 0x03 }, new ArraySegment<byte>(blocks, 512, 4));
		Assert.Equal(new byte[] { 0x80, 0x00, 0x80, 0x00 }, new ArraySegment<byte>(blocks, 2*512, 4));
		Assert.Equal(new byte[] { 0x80, 0x03, 0x00, 0x03 }, new ArraySegment<byte>(blocks, 64*512, 4));
		Assert.Equal(new byte[] { 0x80, 0x01, 0x00, 0x01 }, new ArraySegment<byte>(blocks, 65*512, 4));
	}

	[Fact]
	public void CompressedBlocksReadBack() {
		// The three inputs are a constant block, a block that mixes runs with literals, and random
		// bytes that cannot shrink.
		byte[][] blocks = { new byte[512], new byte[512], new byte[512] };
		for(int k = 0; k < 256; k++) {
			blocks[0][2*k] = 0x80;
			// Even bytes: a run of 150, then literals; odd bytes: 200 literals, then a run
			blocks[1][2*k] = k < 150 ? (byte)0 : (byte)(k*3);
			blocks[1][2*k + 1] = k < 200 ? (byte)(k*5 + 1) : (byte)0x20;
		}
		new Random(1).NextBytes(blocks[2]);

		string file = SyntheticRom.Write();
		byte[] rom = File.ReadAllBytes(file);
		int[] sizes = new int[3];
		for(int i = 0; i < 3; i++) {
			byte[] packed = DataFunctions.CompressBlock(blocks[i]);
			sizes[i] = packed.Length;
			SyntheticRom.Put(rom, 0x40000 + i*0x400, packed);
		}
		File.WriteAllBytes(file, rom);

		Assert.True(sizes[0] < 514 && sizes[1] < 514);
		// Incompressible input comes out 2 bytes longer than the raw 512.
		Assert.Equal(514, sizes[2]);
		DataFunctions data = new DataFunctions(file, "");
		for(int i = 0; i < 3; i++)
			Assert.Equal(blocks[i], data.DecompressBlock(0x40000, i*0x400));
		data.Close();
	}
}

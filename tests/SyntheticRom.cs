using System;
using System.IO;

// Builds a small ROM in the layout that DataFunctions reads: release ID "GM MK-1042 -00",
// level set 0 with two levels. Every call writes a fresh copy to a temporary file.
public static class SyntheticRom {

	public const int SetHeader = 0x71C8C, Mappings = 0x30000, ObjLists = 0x20000, ObjOffsets = 0x21000,
		Layout = 0x22000, SubHeader = 0x24000, BgLayout = 0x25000, LevelHeaders = 0x14000;

	public static string Write(string id = "GM MK-1042 -00") {
		byte[] rom = Build();
		Put(rom, 0x180, System.Text.Encoding.ASCII.GetBytes(id));
		string file = Path.GetTempFileName();
		File.WriteAllBytes(file, rom);
		return file;
	}

	static byte[] Build() {
		byte[] rom = new byte[0x80000];

		// Object lengths: type 1 is 3 bytes long, type 2 is 5
		rom[0x39FC] = 3; rom[0x39FC + 0x20] = 5;

		// Level set header: VDP registers, palettes, 8x8 tiles, sprite definitions, level headers
		Put(rom, SetHeader, Int(0x10000));
		Put(rom, SetHeader + 14, Int(0x11000));
		Put(rom, SetHeader + 22, Int(0x12000));
		Put(rom, SetHeader + 26, Int(0x13000));
		Put(rom, SetHeader + 46, Int(LevelHeaders));
		rom[0x10000 + 0xC] = 0x08; // shadow mode on

		// Palette p, line 0: entry 0 red 64, entry 1 (224, 0, 32p), entry 2 (0, 224, 32p)
		for(int p = 0; p < 5; p++)
			Put(rom, 0x11000 + p*128, 0x00, 0x04, (byte)(2*p), 0x0E, (byte)(2*p), 0xE0);
		Put(rom, 0x11000 + 3*128 + 2*32 + 5*2, 0x0E, 0x2A);

		// 8x8 tiles: tile 0 clear, tile 1 all colour 1, a skip record over tile 2, tile 3 all colour 2.
		// Literals and back references; the 4 header bytes give the first skip record's tile.
		Put(rom, 0x12000, 0xFF, 0xFF, 34, 0, 0, 0,
			0x9F, 0, 0, 2, 0,
			0x00, 0xF2, 0xFF, 0xF2, 0xFA, 0x11,
			0x7C, 0x12, 0x0F, 0x12, 0x0A, 0x01, 0x00, 0xFF, 0xFF, 0x22, 0x36, 0x0F,
			0xFE, 0x36, 0x0A, 0, 0, 0, 0, 0, 0, 0, 0);

		// Sprites: 1 is 2x1 tiles (0, 1); 2 (tile 1) links to 3 (tile 3, 8 pixels right and down)
		Put(rom, 0x13000, 0, 4, 0, 0, 0, 0, 0, 0,
			0x10, 0, 0, 0, 0, 0,
			0x80, 0, 0, 1, 0, 0,
			0x00, 8, 0, 3, 0, 8);

		// Two levels; level 1 has no foreground blocks and 64 background blocks
		Put(rom, LevelHeaders, 0, 2);
		Put(rom, LevelHeaders + 2, Int(Mappings));
		for(int level = 0; level < 2; level++) {
			int h = LevelHeaders + 6 + level*0x28;
			Put(rom, h, Int(ObjLists));
			Put(rom, h + 4, Int(ObjOffsets));
			Put(rom, h + 8, 0, 4, 0, 3, 0x01, 0x23, 0x04, 0x56);
			Put(rom, h + 16, Int(Layout));
			Put(rom, h + 20, Int(0x23000 + level*0x100));
			Put(rom, h + 24, 0, 2, 0, 2);
			Put(rom, h + 28, Int(SubHeader));
			Put(rom, h + 32, Int(BgLayout));
			Put(rom, h + 36, Int(0x26000 + level*0x100));
		}
		Put(rom, 0x23000, 0x00, 0x00, 0x02, 0x02, 0xFF, 0xFF);
		Put(rom, 0x23100, 0xFF, 0xFF);
		Put(rom, 0x26000, 0x02, 0x02, 0x00, 0x00, 0xFF, 0xFF);
		for(int i = 0; i < 63; i++)
			Put(rom, 0x26100 + i*2, 0x02, 0x0E);
		Put(rom, 0x26100 + 126, 0x00, 0x00, 0xFF, 0xFF);

		// Block A, raw: cell 0 tile 1 at high priority, cell 1 tile 1, the rest tile 0, at low priority.
		// Block B, compressed: cell 0 high priority, every cell tile 3. Block C: every cell tile 2.
		Put(rom, Mappings + 2, 0x80, 0x01, 0x00, 0x01);
		Put(rom, Mappings + 0x202, 0x00, 0x01, 0x00, 0x80, 0x80, 0x00, 0x83, 0x00, 0x80, 0x03, 0x82, 0x03);
		Put(rom, Mappings + 0x20E, 0x00, 0x01, 0x80, 0x00, 0x82, 0x00, 0x80, 0x02, 0x82, 0x02);

		Put(rom, SubHeader, 0, 1, 2, 3, 4, 0x12, 0x34, 0);
		Put(rom, Layout, 0x00, 0x01, 0x80, 0x41, 0xFF, 0x00, 0x01, 0x00, 0x01, 0x01, 0x00, 0xC0);
		Put(rom, BgLayout, 0x00, 0x01, 0x01, 0x00);

		// Cell 0: objects of type 1 and 2; cell 1: type 1, an unknown type, then one more
		for(int i = 0; i < 12; i++)
			Put(rom, ObjOffsets + i*2, 0xFF, 0xFF);
		Put(rom, ObjOffsets, 0x00, 0x00, 0x00, 0x10);
		Put(rom, ObjLists, 2, 1, 0xAA, 0xBB, 2, 1, 2, 3, 4);
		Put(rom, ObjLists + 0x10, 3, 1, 0xCC, 0xDD, 0x60, 9, 9, 9, 9, 1, 0xEE, 0xFF);
		return rom;
	}

	public static void Put(byte[] rom, int addr, params byte[] bytes) {
		Array.Copy(bytes, 0, rom, addr, bytes.Length);
	}

	static byte[] Int(int value) {
		return new byte[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value };
	}
}

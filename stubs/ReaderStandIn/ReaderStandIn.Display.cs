// The stand-in reader's display (NEO2): screens and their objects, text lines, prompts, backlight, colours, images, button presses and signatures.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ReaderStandIn
{
    public partial class ReaderStandIn
    {
        class Screen
        {
            public ushort ID;
            public readonly List<DisplayObject> Objects = new List<DisplayObject>();
        }

        class DisplayObject
        {
            public string Name;
            public ushort ID;
            public byte Type;
            public ushort X, Y, Width, Height;
            public string Label = "";
        }

        /// <summary>
        /// The two text lines shown (index 1 and 2), the saved prompts, and the display's state.
        /// </summary>
        public readonly string[] Lines = new string[3];
        public readonly Dictionary<int, string> Prompts = new Dictionary<int, string>();
        public string ForeBackColor = "";
        public string Image = "";
        public bool CustomMode;
        public int Backlight = 100;

        Dictionary<string, Screen> screens = new Dictionary<string, Screen>();
        Dictionary<string, Screen> storedScreens;
        string activeScreen = "";
        byte[] lastPress;

        /// <summary>
        /// Width and height of each object type but text, whose size comes with it: large,
        /// medium and invisible buttons, Ethernet icon, LED, image.
        /// </summary>
        static readonly Dictionary<byte, ushort[]> objectSizes = new Dictionary<byte, ushort[]>
        {
            { 1, new ushort[] { 120, 60 } }, { 2, new ushort[] { 80, 40 } }, { 3, new ushort[] { 60, 60 } },
            { 5, new ushort[] { 32, 32 } }, { 6, new ushort[] { 40, 10 } }, { 8, new ushort[] { 100, 100 } },
        };

        partial void teachDisplay()
        {
            onIdg(0x61, 0x0A, data =>
            {
                string name = cStrings(data)[0];
                screens[name] = new Screen { ID = (ushort)(screens.Count == 0 ? 1 : screens.Values.Max(s => s.ID) + 1) };
                return be16(screens[name].ID);
            });
            onIdg(0x61, 0x0B, data => { if (!screens.Remove(cStrings(data)[0])) { throw new Refused(StatusNotFound); } return new byte[0]; });
            onIdg(0x61, 0x0D, data =>
            {
                string[] names = cStrings(data);
                Screen clone = new Screen { ID = (ushort)(screens.Values.Max(s => s.ID) + 1) };
                clone.Objects.AddRange(screen(names[0]).Objects);
                screens[names[1]] = clone;
                return be16(clone.ID);
            });
            onIdg(0x61, 0x05, data => { screen(cStrings(data)[0]); activeScreen = cStrings(data)[0]; return new byte[0]; });
            onIdg(0x61, 0x0C, data => concat(be16(screen(activeScreen).ID), ascii(activeScreen + "\0")));
            onIdg(0x61, 0x07, data => addObject(data));
            onIdg(0x61, 0x08, data => updateObject(data));
            onIdg(0x61, 0x09, data =>
            {
                string[] names = cStrings(data);
                if (screen(names[0]).Objects.RemoveAll(o => o.Name == names[1]) == 0)
                {
                    throw new Refused(StatusNotFound);
                }
                return new byte[0];
            });
            // The last press, or object FFFF when there was none.
            onIdg(0x61, 0x06, data =>
            {
                byte[] press = lastPress ?? concat(be16(screens.ContainsKey(activeScreen) ? screens[activeScreen].ID : (ushort)0), new byte[] { 0xFF, 0xFF, 0x00, 0x00, 0x00 });
                lastPress = null;
                return press;
            });
            onIdg(0x61, 0x0E, data => { storedScreens = copyScreens(screens); return new byte[0]; });
            onIdg(0x61, 0x0F, data => { if (storedScreens == null) { throw new Refused(StatusNotFound); } screens = copyScreens(storedScreens); return new byte[0]; });
            onIdg(0x61, 0x10, data => { storedScreens = null; return new byte[0]; });
            onIdg(0x61, 0x11, data => concat(new[] { (byte)screens.Count }, concat(screens.Select(s => concat(be16(s.Value.ID), ascii(s.Key + "\0"))).ToArray())));
            onIdg(0x61, 0x12, data =>
            {
                List<DisplayObject> objects = screen(cStrings(data)[0]).Objects;
                return concat(new[] { (byte)objects.Count }, concat(objects.Select(o => concat(be16(o.ID), ascii(o.Name + "\0"))).ToArray()));
            });
            onIdg(0x61, 0x13, data => new[] { (byte)(screens.ContainsKey(cStrings(data)[0]) ? 1 : 0) });
            onIdg(0x61, 0x14, data =>
            {
                List<DisplayObject> objects = screen(cStrings(data)[0]).Objects;
                return concat(new[] { (byte)objects.Count }, ascii(string.Concat(objects.Select(o => o.Name + "\0"))));
            });
            onIdg(0x61, 0x15, data =>
            {
                string name = screens.Where(s => s.Value.ID == (data[0] << 8 | data[1])).Select(s => s.Key).FirstOrDefault();
                return name == null ? new byte[] { 0x00 } : concat(new byte[] { 0x01 }, ascii(name + "\0"));
            });
            onIdg(0x61, 0x16, data =>
            {
                string[] names = screens.Values.SelectMany(s => s.Objects).Where(o => o.ID == (data[0] << 8 | data[1])).Select(o => o.Name).ToArray();
                return concat(new[] { (byte)names.Length }, ascii(string.Concat(names.Select(n => n + "\0"))));
            });
            onIdg(0x83, 0x2F, data => { Backlight = data[0]; return new byte[0]; });

            // The text lines: F0-FC and F0-FD show a line (line 1 wraps after 16 characters),
            // F0-F9 clears both; the NGA prompts 8A 46 24 save one, 8A 46 25 show one on a line.
            onIdg(0xF0, 0xFC, data => { string text = Encoding.ASCII.GetString(data); Lines[1] = text.Substring(0, Math.Min(16, text.Length)); Lines[2] = text.Length > 16 ? text.Substring(16) : Lines[2]; return new byte[0]; });
            onIdg(0xF0, 0xFD, data => { Lines[2] = Encoding.ASCII.GetString(data); return new byte[0]; });
            onIdg(0xF0, 0xF9, data => { Lines[1] = Lines[2] = ""; return new byte[0]; });
            onNga("8A4624", body => { Prompts[body[3]] = Encoding.ASCII.GetString(body, 4, body.Length - 4); return ack(); });
            onNga("8A4625", body =>
            {
                string prompt;
                if (!Prompts.TryGetValue(body[4], out prompt))
                {
                    throw new Refused(NakNoValue);
                }
                Lines[body[3]] = prompt;
                return ack();
            });
            onIdg(0xF0, 0xE0, data => { CustomMode = data[0] == 0x01; return new byte[0]; });
            onIdg(0xF0, 0xE2, data => { ForeBackColor = hex(data); return new byte[0]; });
            onIdg(0xF0, 0xE3, data => { Lines[1] = Lines[2] = ForeBackColor = Image = ""; CustomMode = false; return new byte[0]; });
            // A signature capture answers at once; the signature given as "signature" follows.
            onIdg(0xF0, 0xE1, data => { later(300, () => Send(IdgReply(0xF0, 0x00, hex(given("signature"))))); return new byte[0]; });

            // Images: 83-30 sets the background ("1\0file\0" or "0\0"), 83-31 shows one
            // ("x\0y\0flags\0file\0"), 83-32 starts a slide show ("x\0y\0flags\0delay\0loops\0
            // files\0"); every file must be on the reader.
            onIdg(0x83, 0x30, data => { string[] args = cStrings(data); Image = args[0] == "1" ? "background:" + file(args[1]) : ""; return new byte[0]; });
            onIdg(0x83, 0x31, data => { string[] args = cStrings(data); Image = "image:" + file(args[3]) + "@" + args[0] + "," + args[1]; return new byte[0]; });
            onIdg(0x83, 0x32, data => { string[] args = cStrings(data); Image = "slides:" + string.Join(",", args[5].Split(',').Select(file)) + "x" + args[4]; return new byte[0]; });
        }

        string file(string name)
        {
            if (!Files.ContainsKey(name))
            {
                throw new Refused(StatusNotFound);
            }
            return name;
        }

        Screen screen(string name)
        {
            Screen found;
            if (!screens.TryGetValue(name, out found))
            {
                throw new Refused(StatusNotFound);
            }
            return found;
        }

        static Dictionary<string, Screen> copyScreens(Dictionary<string, Screen> from)
        {
            return from.ToDictionary(s => s.Key, s =>
            {
                Screen copy = new Screen { ID = s.Value.ID };
                copy.Objects.AddRange(s.Value.Objects);
                return copy;
            });
        }

        static byte[] be16(ushort value)
        {
            return new byte[] { (byte)(value >> 8), (byte)value };
        }

        static ushort le16(byte[] data, int pos)
        {
            return (ushort)(data[pos] | data[pos + 1] << 8);
        }

        /// <summary>
        /// 61-07: screen\0 object\0 type align xLE yLE, then for text wLE hLE font colour(4),
        /// for text, buttons and images label\0, for an LED 4 bytes. The reply is screen ID,
        /// object ID (type, number), top-left and bottom-right corners.
        /// </summary>
        byte[] addObject(byte[] data)
        {
            string[] names = cStrings(data);
            Screen target = screen(names[0]);
            int pos = names[0].Length + names[1].Length + 2;
            DisplayObject added = new DisplayObject { Name = names[1], Type = data[pos], X = le16(data, pos + 2), Y = le16(data, pos + 4) };
            pos += 6;
            if (added.Type == 0)
            {
                added.Width = le16(data, pos);
                added.Height = le16(data, pos + 2);
                pos += 9;
            }
            else
            {
                added.Width = objectSizes[added.Type][0];
                added.Height = objectSizes[added.Type][1];
            }
            if (added.Type == 0 || added.Type == 1 || added.Type == 2 || added.Type == 8)
            {
                added.Label = cStrings(sub(data, pos, data.Length - pos))[0];
            }
            added.ID = (ushort)(added.Type << 8 | (target.Objects.Count(o => o.Type == added.Type) + 1));
            target.Objects.RemoveAll(o => o.Name == added.Name);
            target.Objects.Add(added);
            return concat(be16(target.ID), be16(added.ID), corners(added));
        }

        static byte[] corners(DisplayObject o)
        {
            return new[] { o.X, o.Y, (ushort)(o.X + o.Width), (ushort)(o.Y + o.Height) }.SelectMany(v => new[] { (byte)v, (byte)(v >> 8) }).ToArray();
        }

        /// <summary>
        /// 61-08: screen\0 object\0 then 00 label\0, 01 colour(4) or 02 align xLE yLE; the reply
        /// is the object's corners.
        /// </summary>
        byte[] updateObject(byte[] data)
        {
            string[] names = cStrings(data);
            DisplayObject target = screen(names[0]).Objects.FirstOrDefault(o => o.Name == names[1]);
            if (target == null)
            {
                throw new Refused(StatusNotFound);
            }
            int pos = names[0].Length + names[1].Length + 2;
            if (data[pos] == 0x00)
            {
                target.Label = cStrings(sub(data, pos + 1, data.Length - pos - 1))[0];
            }
            else if (data[pos] == 0x02)
            {
                target.X = le16(data, pos + 2);
                target.Y = le16(data, pos + 4);
            }
            return corners(target);
        }

        /// <summary>
        /// Presses a button on the display: the reader sends the 61-FF event and keeps the press
        /// for the next 61-06 poll. The first of the three bytes after the names is 01 for a long
        /// press.
        /// </summary>
        public void PressButton(string screenName, string objectName, bool longPress)
        {
            byte[] press;
            lock (stateLock)
            {
                DisplayObject pressed = screen(screenName).Objects.First(o => o.Name == objectName);
                press = concat(be16(screens[screenName].ID), be16(pressed.ID), ascii(screenName + "\0" + objectName + "\0"), new byte[] { (byte)(longPress ? 0x01 : 0x00), 0x00, 0x00 });
                lastPress = press;
            }
            Send(IdgReply(0x61, 0xFF, press));
        }

        /// <summary>
        /// Keys entered on a ten-key pad of a screen: the reader sends the 61-FE event.
        /// </summary>
        public void EnterKeys(string screenName, string keys)
        {
            Send(IdgReply(0x61, 0xFE, ascii(screenName + "\0" + keys + "\0")));
        }
    }
}

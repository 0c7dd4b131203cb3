// Tests of each job of NEO2_lcd.IDTech_lcd against the stand-in reader.
using System.Collections.Generic;
using System.Text;
using System.Threading;
using IDTechSDK;
using NEO2_lcd;
using Xunit;

namespace IDTechSDK.Tests
{
    public class NEO2LcdTests : ReaderTest
    {
        const RETURN_CODE OK = RETURN_CODE.RETURN_CODE_DO_SUCCESS;

        /// <summary>
        /// Every test in this class runs with the NEO2 device type.
        /// </summary>
        public NEO2LcdTests() : base(IDT_DEVICE_Types.IDT_DEVICE_NEO2)
        {
        }

        [Fact]
        public void ManagesScreens()
        {
            ushort id = 0, cloneID = 0;
            string active = "", byID = "";
            byte count = 0, found = 0;
            Dictionary<ushort, string> all = new Dictionary<ushort, string>();

            // Screens are numbered in creation order from 1, so Main gets 1 and its clone Copy
            // gets 2, as asserted below.
            Assert.Equal(OK, IDTech_lcd.lcd_createScreen("Main", ref id, ""));
            Assert.Equal(OK, IDTech_lcd.lcd_cloneScreen("Main", "Copy", ref cloneID, ""));
            Assert.Equal(OK, IDTech_lcd.lcd_showScreen("Copy", ""));
            Assert.Equal(OK, IDTech_lcd.lcd_getActiveScreen(ref active, ""));
            // The dictionary is filled with screen IDs as keys and names as values, which is why
            // all[1] is Main.
            Assert.Equal(OK, IDTech_lcd.lcd_getAllScreens(ref count, ref all, ""));
            Assert.Equal(OK, IDTech_lcd.lcd_queryScreenbyID(cloneID, ref found, ref byID, ""));

            Assert.Equal(1, id);
            Assert.Equal(2, cloneID);
            Assert.Equal("Copy", active);
            Assert.Equal(2, count);
            Assert.Equal("Main", all[1]);
            Assert.Equal("Copy", byID);
            Assert.Equal(OK, IDTech_lcd.lcd_destroyScreen("Copy", ""));
            // After Copy is destroyed, the query by name sets found to 0.
            Assert.Equal(OK, IDTech_lcd.lcd_queryScreenbyName("Copy", ref found, ""));
            Assert.Equal(0, found);
        }

        [Fact]
        public void PlacesObjectsOnAScreen()
        {
            ushort id = 0;
            lcdItem item = null;
            byte count = 0;
            Dictionary<ushort, string> objects = new Dictionary<ushort, string>();
            List<string> names = new List<string>();
            IDTech_lcd.lcd_createScreen("Pay", ref id, "");

            // The returned item's bottom-right corner is the top-left plus the size: 76 + 120 =
            // 196 and 210 + 60 = 270.
            Assert.Equal(OK, IDTech_lcd.lcd_addText("Pay", "Amount", 0, 76, 210, 120, 60, 1, new byte[] { 0, 0, 0xFF, 0 }, "$5.00", ref item, ""));
            Assert.Equal(new ushort[] { 76, 210, 196, 270 }, new[] { item.topLeftX, item.topLeftY, item.bottomRightX, item.bottomRightY });
            Assert.Equal(OK, IDTech_lcd.lcd_addImage("Pay", "Logo", 0, 10, 10, "logo.jpg", ref item, ""));
            Assert.Equal(OK, IDTech_lcd.lcd_addLED("Pay", "Led", 0, 10, 300, ref item, new byte[] { 1, 0, 0, 0 }, ""));
            Assert.Equal(OK, IDTech_lcd.lcd_addEthernet("Pay", "Net", 0, 230, 0, ref item, ""));
            Assert.Equal(OK, IDTech_lcd.lcd_addItem("Pay", "Note", 0, 0, 0, 400, 100, 20, 1, new byte[] { 0, 0, 0, 0 }, "Thanks", ref item));
            Assert.Equal(OK, IDTech_lcd.lcd_updateLabel("Pay", "Amount", "$6.00", ""));
            Assert.Equal(OK, IDTech_lcd.lcd_updateColor("Pay", "Amount", new byte[] { 0xFF, 0, 0, 0 }, ""));
            Assert.Equal(OK, IDTech_lcd.lcd_updatePosition("Pay", "Amount", 0, 80, 220, ""));
            // Removing Net leaves four of the five objects added above.
            Assert.Equal(OK, IDTech_lcd.lcd_removeItem("Pay", "Net", ""));
            Assert.Equal(OK, IDTech_lcd.lcd_getAllObjects("Pay", ref count, ref objects, ""));
            Assert.Equal(4, count);
            // Objects come back keyed by ID, and the text object Amount has ID 0x0001.
            Assert.Equal("Amount", objects[0x0001]);
            Assert.Equal(OK, IDTech_lcd.lcd_queryObjectbyName("Pay", ref count, ref names, ""));
            // The names come back in the order the objects were added, without the removed Net.
            Assert.Equal(new[] { "Amount", "Logo", "Led", "Note" }, names);
            // The image Logo is found under ID 0x0801, a different form of ID from the text
            // object's 0x0001.
            Assert.Equal(OK, IDTech_lcd.lcd_queryObjectbyID(0x0801, ref count, ref names, ""));
            Assert.Equal("Logo", names[0]);
        }

        [Fact]
        public void ButtonPressesAndTenKeysReachTheirCallbacks()
        {
            ushort id = 0, screenID = 0, objectID = 0;
            lcdItem item = null;
            string screenName = "", objectName = "";
            bool longPress = false;
            ManualResetEvent pressed = new ManualResetEvent(false), keyed = new ManualResetEvent(false);
            string pressedObject = null, keys = null;
            ushort pressedID = 0;
            bool pressedLong = false;
            IDTech_lcd.lcd_createScreen("Menu", ref id, "");

            // The handler keeps the object ID, name and long-press flag of the press, then sets
            // the event the test waits on.
            Assert.Equal(OK, IDTech_lcd.lcd_addButton("Menu", "OK", 1, 0, 20, 20, "OK", ref item, (s, o, sn, on, l) => { pressedID = o; pressedObject = on; pressedLong = l; pressed.Set(); }, ""));
            // The button's ID is copied now, because the addItem below reuses item.
            ushort buttonID = item.objectID;
            // A keypad item gets a two-argument callback that receives the screen name and the
            // keys entered.
            Assert.Equal(OK, IDTech_lcd.lcd_addItem("Menu", "Pad", 3, 0, 0, 100, 0, 0, 0, null, null, ref item, null, "", (sn, k) => { keys = k; keyed.Set(); }));
            // true makes this a long press, which the handler must report as pressedLong.
            reader.PressButton("Menu", "OK", true);
            Assert.True(pressed.WaitOne(3000));
            Assert.Equal("OK", pressedObject);
            Assert.Equal(buttonID, pressedID);
            Assert.True(pressedLong);
            reader.EnterKeys("Menu", "1234");
            Assert.True(keyed.WaitOne(3000));
            Assert.Equal("1234", keys);

            // The first call returns the press made above; a second call straight after gives
            // object ID 0xFFFF and an empty name.
            Assert.Equal(OK, IDTech_lcd.lcd_getButtonEvent(ref screenID, ref objectID, ref screenName, ref objectName, ref longPress, ""));
            Assert.Equal("Menu", screenName);
            Assert.Equal("OK", objectName);
            Assert.True(longPress);
            Assert.Equal(OK, IDTech_lcd.lcd_getButtonEvent(ref screenID, ref objectID, ref screenName, ref objectName, ref longPress, ""));
            Assert.Equal(0xFFFF, objectID);
            Assert.Equal("", objectName);

            // After the button is removed and added again with a null handler, a short press must
            // not reach the first handler, so the 500 ms wait has to fail.
            Assert.Equal(OK, IDTech_lcd.lcd_removeItem("Menu", "OK", ""));
            pressed.Reset();
            Assert.Equal(OK, IDTech_lcd.lcd_addButton("Menu", "OK", 1, 0, 20, 20, "OK", ref item, null, ""));
            reader.PressButton("Menu", "OK", false);
            Assert.False(pressed.WaitOne(500));

            // The same press in the extended layout.
            reader.ReplyVersion = '3';
            // The earlier press is read again with ReplyVersion set to '3', and it must still give
            // the names and the ID of the re-added button.
            Assert.Equal(OK, IDTech_lcd.lcd_getButtonEvent(ref screenID, ref objectID, ref screenName, ref objectName, ref longPress, ""));
            Assert.Equal("Menu", screenName);
            Assert.Equal("OK", objectName);
            Assert.Equal(item.objectID, objectID);
        }

        [Fact]
        public void StoresLoadsAndClearsTheScreenLayout()
        {
            ushort id = 0;
            byte found = 0;
            IDTech_lcd.lcd_createScreen("Kept", ref id, "");

            // Store, destroy, then load must bring back the Kept screen, so found becomes 1.
            Assert.Equal(OK, IDTech_lcd.lcd_storeScreenInfo(""));
            IDTech_lcd.lcd_destroyScreen("Kept", "");
            Assert.Equal(OK, IDTech_lcd.lcd_loadScreenInfo(""));
            IDTech_lcd.lcd_queryScreenbyName("Kept", ref found, "");
            Assert.Equal(1, found);
            Assert.Equal(OK, IDTech_lcd.lcd_clearScreenInfo(""));
            // After the stored layout is cleared, a load fails with the IDG error built from
            // StatusNotFound rather than with a NAK code.
            Assert.Equal(Common.getIDGError(0, ReaderStandIn.ReaderStandIn.StatusNotFound), IDTech_lcd.lcd_loadScreenInfo(""));
        }

        [Fact]
        public void ShowsTextLinesAndPrompts()
        {
            Assert.Equal(OK, IDTech_lcd.lcd_displayMessage(1, "INSERT OR SWIPE CARD"));
            Assert.Equal(new[] { "INSERT OR SWIPE ", "CARD" }, new[] { reader.Lines[1], reader.Lines[2] });
            Assert.Equal(OK, IDTech_lcd.lcd_clearDisplay(1));
            Assert.Equal("", reader.Lines[1]);
            Assert.Equal(OK, IDTech_lcd.lcd_displayMessage(2, "THANK YOU"));
            Assert.Equal(OK, IDTech_lcd.lcd_clearAllLines());
            Assert.Equal("", reader.Lines[2]);

            Assert.Equal(OK, IDTech_lcd.lcd_savePrompt(3, "ENTER PIN"));
            Assert.Equal(OK, IDTech_lcd.lcd_displayPrompt(3, 2));
            Assert.Equal("ENTER PIN", reader.Lines[2]);
            Assert.Equal((RETURN_CODE)ReaderStandIn.ReaderStandIn.NakNoValue, IDTech_lcd.lcd_displayPrompt(4, 1));
        }

        [Fact]
        public void ControlsBacklightModeAndColours()
        {
            bool enabled = false;

            // The level the reader holds is not the argument itself: 5 is sent and 10 is held.
            Assert.Equal(OK, IDTech_lcd.lcd_setBacklight(5, ""));
            Assert.Equal(10, reader.Backlight);
            Assert.Equal(OK, IDTech_lcd.lcd_enableBacklight(true));
            Assert.Equal(OK, IDTech_lcd.lcd_getBacklightStatus(ref enabled));
            Assert.True(enabled);
            Assert.Equal(OK, IDTech_lcd.lcd_customDisplayMode(true));
            Assert.True(reader.CustomMode);
            // The reader records foreground then background as one hex string, FFFFFF followed by
            // 000080.
            Assert.Equal(OK, IDTech_lcd.lcd_setForeBackColor(new byte[] { 0xFF, 0xFF, 0xFF }, new byte[] { 0x00, 0x00, 0x80 }));
            Assert.Equal("FFFFFF000080", reader.ForeBackColor);
            // The reset turns custom mode off and empties the recorded colours.
            Assert.Equal(OK, IDTech_lcd.lcd_resetInitialState());
            Assert.False(reader.CustomMode);
            Assert.Equal("", reader.ForeBackColor);
        }

        [Fact]
        public void ShowsImagesThatAreOnTheReader()
        {
            // Only files present in reader.Files can be shown; none.jpg is absent and gives the
            // not-found IDG error at the end.
            reader.Files["logo.jpg"] = new byte[] { 0xFF, 0xD8 };
            reader.Files["ad.jpg"] = new byte[] { 0xFF, 0xD8 };

            Assert.Equal(OK, IDTech_lcd.lcd_setBackgroundImage("logo.jpg", true));
            Assert.Equal("background:logo.jpg", reader.Image);
            Assert.Equal(OK, IDTech_lcd.lcd_setDisplayImage("ad.jpg", 20, 40, 0, false, true));
            // The reader records the image name with its position 20,40.
            Assert.Equal("image:ad.jpg@20,40", reader.Image);
            Assert.Equal(OK, IDTech_lcd.lcd_startSlideShow("logo.jpg,ad.jpg", 0, 0, 0, false, false, true, 3, 2, true));
            // The reader records the slide list followed by x2.
            Assert.Equal("slides:logo.jpg,ad.jpgx2", reader.Image);
            Assert.Equal(Common.getIDGError(0, ReaderStandIn.ReaderStandIn.StatusNotFound), IDTech_lcd.lcd_setBackgroundImage("none.jpg", true));
        }

        [Fact]
        public void CapturedSignatureReachesTheApplication()
        {
            // The signature the reader will send back, as hex, compared below with the bytes the
            // callback receives.
            reader.Given["signature"] = "0010002000300040";
            Callbacks callbacks = new Callbacks();

            Assert.Equal(OK, IDTech_lcd.lcd_captureSignature(1, 1));
            // WaitFor returns the Signature event, whose Item2 holds the signature bytes.
            var signature = callbacks.WaitFor(DeviceState.Signature);

            Assert.Equal("0010002000300040", Common.getHexStringFromBytes(signature.Item2));
            // sigEvent must be back to false once the signature has been delivered.
            Assert.False(IDT_Device.sigEvent);
            // The capture's wait (1 + 5 s) ended with the signature.
            Assert.Null(callbacks.WaitFor(DeviceState.TransactionFailed, 6500));
            Assert.StartsWith("IDTechSDK, Version", IDTech_lcd.DLL_Version());
        }
    }
}

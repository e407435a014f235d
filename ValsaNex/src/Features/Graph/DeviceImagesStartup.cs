/*
 * Adds two command-palette entries at startup; each navigates to the "switches" view with a
 * command argument, one for the batch image download and one for calibrating a device image.
 */
using ValsaNex.Core;
namespace ValsaNex.Features.Graph;
public sealed class DeviceImagesStartup:IStartup{
public int Order=>62;
public Task InitAsync(IShell shell){
// The "cmd:devimg-fetch" argument is the switches view's route to the batch download window.
MainWindow.PaletteCommands.Add(new PaletteItem{Glyph="\uE896",Title=Lang.T("Gerätebilder automatisch laden …"),Sub=Lang.T("Befehl · Frontbilder der Hersteller (VisioCafe/HPE-Aruba, techspecs.ui.com) mit Vorschau der Quellen"),Group="Befehle",Run=()=>Nav.Go("switches","cmd:devimg-fetch")});
MainWindow.PaletteCommands.Add(new PaletteItem{Glyph="\uEB9F",Title=Lang.T("Gerätebild des Switches / Ports kalibrieren …"),Sub=Lang.T("Befehl · eigenes Bild importieren, Ports erkennen bzw. anklicken, Kalibrierung exportieren"),Group="Befehle",Run=()=>Nav.Go("switches","cmd:devimg")});
return Task.CompletedTask;
}}

/*
 * Turns on visual styles and GDI text rendering before any form is created.
 */
namespace Alreria.Client;
internal static class ApplicationConfiguration{internal static void Initialize(){Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);}}

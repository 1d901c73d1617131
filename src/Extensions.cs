/*
 * Adds BeginDraw and EndDraw to the CorelDRAW Application, so drawing code runs as one undo step
 * while optimisation is on and events are off. Each BeginDraw must be followed by EndDraw, which
 * closes the command group, switches optimisation off and turns events back on.
 */
using Corel.Interop.VGCore;

namespace TorroLix
{
    public static class Extensions
    {
        public static void BeginDraw(this Application app, bool commandGroup = true, bool optimization = true,
          bool enableEvents = false, bool preservSeletion = true)
        {
            if (app.ActiveDocument != null)
            {
                if (commandGroup)
                    app.ActiveDocument.BeginCommandGroup(null);
                if (preservSeletion)
                    app.ActiveDocument.PreserveSelection = preservSeletion;
            }
            app.Optimization = optimization;
            app.EventsEnabled = enableEvents;
        }
        public static void EndDraw(this Application app)
        {
            if (app.ActiveDocument != null)
            {
                app.ActiveDocument.EndCommandGroup();
                app.ActiveDocument.PreserveSelection = false;
            }
            app.Optimization = false;
            app.EventsEnabled = true;
            // Redraws what was drawn while optimisation was on.
            app.Refresh();
        }
    }
}

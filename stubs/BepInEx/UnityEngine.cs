// Stand-in for UnityEngine, the engine the game runs on: the two application events and the
// unscaled clock the plug-in uses. The stand-in host fires the events and advances the clock.
using System;

namespace UnityEngine
{
    public static class Application
    {
        public static Action onBeforeRender;
        public static Action quitting;
    }

    public static class Time
    {
        public static float unscaledTime;
    }
}

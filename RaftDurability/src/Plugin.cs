/*
 * Plugin entry point that creates one DurabilityRuntime on Awake. The runtime binds two loss
 * multipliers from the config file. It then fills public static delegate fields on a
 * RaftDurability.GameCallbacks type in the game assembly with this plugin's scaling and sync
 * methods, so the patched game code can call them. It also hooks the before-render and quitting
 * events. Shutdown undoes the hooks, nulls each bound field and resets the sync state; it runs on
 * quit and also when binding fails.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace RaftDurability
{
    [BepInPlugin(PluginGuid, "Raft Durability", "0.2.0")]
    [BepInProcess("Raft.exe")]
    public sealed class Plugin : BaseUnityPlugin
    {
        internal const string PluginGuid = "dev.zaldanix.raftdurability";
        void Awake()
        {
            DurabilityRuntime.Start(Config, Logger);
        }
    }

    // Registers callback delegates through reflection once.
    internal sealed class DurabilityRuntime
    {
        /// <summary>
        /// Start returns early while Instance is non-null, so only one runtime exists at a time.
        /// SettingsSync reaches ReadSettings and LogSynced through this property.
        /// </summary>
        internal static DurabilityRuntime Instance { get; private set; }
        readonly ConfigFile config;
        readonly ManualLogSource logger;
        /// <summary>
        /// Records each field that has been set, so Shutdown nulls exactly those, including the
        /// ones set before a failed bind.
        /// </summary>
        readonly List<FieldInfo> boundFields = new List<FieldInfo>();
        readonly ConfigEntry<float> toolLoss;
        readonly ConfigEntry<float> equipmentLoss;
        DurabilityRuntime(
            ConfigFile config, ManualLogSource logger)
        {
            this.config = config;
            this.logger = logger;
            toolLoss = config.Bind("Durability", "ToolLossMultiplier", 1f,
                new ConfigDescription(
                    "Tool durability consumption: 0 = no loss, 0.5 = half loss, " +
                    "1 = vanilla, 2 = double loss. Host settings load per world at " +
                    "0.01 precision. All players need the plugin and patcher.",
                    new AcceptableValueRange<float>(0f, 5f)));
            equipmentLoss = config.Bind("Durability",
                "EquipmentLossMultiplier", 1f, new ConfigDescription(
                    "Equipped armor, air bottle, flippers, headlight and zipline tool durability consumption. " +
                    "0 = no loss, 0.5 = half loss, 1 = vanilla, 2 = double loss. Host settings load per world.",
                    new AcceptableValueRange<float>(0f, 5f)));
        }

        internal static void Start(ConfigFile config, ManualLogSource logger)
        {
            if (Instance != null) return;
            DurabilityRuntime runtime = new DurabilityRuntime(config, logger);
            // Instance is assigned before binding so that callbacks firing right after their field
            // is set already find the runtime.
            Instance = runtime;
            try
            {
                runtime.BindCallbacks();
                Application.onBeforeRender += SettingsSync.RequestIfNeeded;
                Application.quitting += runtime.Shutdown;
                logger.LogInfo("Raft Durability initialized. " +
                    "Preloader callbacks bound for the game process.");
            }
            catch (Exception error)
            {
                // On any failure, Shutdown clears the fields already set and nulls Instance, so a
                // later Start can try again.
                runtime.Shutdown();
                logger.LogError(error);
            }
        }

        void BindCallbacks()
        {
            // The type is looked up in the assembly that defines PlayerInventory; if it is absent,
            // binding stops with an install message.
            Type callbacks = typeof(PlayerInventory).Assembly.GetType(
                "RaftDurability.GameCallbacks") ??
                throw new InvalidOperationException(
                    "Install RaftDurability.Patcher.dll in BepInEx/patchers and restart.");
            // Keys must match the static field names exactly. Each delegate's type must fit its
            // field, otherwise FieldInfo.SetValue throws and Start's catch block shuts down.
            var values = new Dictionary<string, Delegate>();
            values["ScaleToolDurability"] = new
                Func<PlayerInventory, int, int>(
                    DurabilityLoss.Scale);
            values["ScaleEquipmentDurability"] = new
                Func<Slot, int, int>(DurabilityLoss.ScaleEquipment);
            values["ScaleEquipmentDelta"] = new Func<Slot, int, int>(
                DurabilityLoss.ScaleEquipmentDelta);
            values["WorldReceived"] = new Action(SettingsSync.WorldReceived);
            values["SessionReset"] = new Action(SettingsSync.Reset);
            values["SendWorld"] = new Action<Network_UserId>(
                SettingsSync.BeforeSendWorld);
            values["ReceivePacket"] = new Func<
                Raft_Network, PlayFab.Party.PlayFabPlayer, IntPtr, uint, bool>(
                SettingsSync.ReceivePacket);
            foreach (KeyValuePair<string, Delegate> entry in values)
            {
                // One missing field aborts the whole bind, so the plugin never runs with only some
                // callbacks in place.
                FieldInfo field = callbacks.GetField(entry.Key,
                    BindingFlags.Public | BindingFlags.Static) ??
                    throw new InvalidOperationException(
                        "Missing durability callback " + entry.Key +
                        ". Install the matching patcher.");
                field.SetValue(null, entry.Value);
                boundFields.Add(field);
            }
        }

        internal DurabilitySettings ReadSettings()
        {
            // Reload rereads the file, so edits made between sessions take effect the next time
            // SettingsSync.Current has no cached value and calls this method.
            config.Reload();
            DurabilitySettings settings = new DurabilitySettings(
                ToPercent(toolLoss.Value), ToPercent(equipmentLoss.Value));
            logger.LogInfo(string.Format(
                "Host settings loaded: tool durability loss {0:0.##}x, equipment {1:0.##}x.",
                settings.Tool / 100f, settings.Equipment / 100f));
            return settings;
        }

        static int ToPercent(float value)
        {
            // NaN is mapped to vanilla here, before it can reach Min, Max or Round.
            if (float.IsNaN(value)) return 100;
            // Values are clamped to 0 to 5 and then turned into hundredths with midpoint rounding
            // away from zero. For example, 0.125 becomes 12.5 and then 13, and 7 becomes 500.
            return (int)Math.Round(
                Math.Max(0f, Math.Min(5f, value)) * 100f,
                MidpointRounding.AwayFromZero);
        }

        internal void LogSynced(DurabilitySettings settings)
        {
            logger.LogInfo(string.Format(
                "Host settings received: tool durability loss {0:0.##}x, equipment {1:0.##}x.",
                settings.Tool / 100f, settings.Equipment / 100f));
        }

        void Shutdown()
        {
            // Shutdown also unsubscribes itself from quitting, so a second call leaves no handlers
            // behind.
            Application.onBeforeRender -= SettingsSync.RequestIfNeeded;
            Application.quitting -= Shutdown;
            for (int i = 0; i < boundFields.Count; i++)
            {
                boundFields[i].SetValue(null, null);
            }
            boundFields.Clear();
            SettingsSync.Reset();
            Instance = null;
        }
    }
}

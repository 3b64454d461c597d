/*
 * Supplies each tuning option identifier as a public string constant, plus one array, All, that
 * lists the same 93 values in the same order. Every value is lowercase and dot-separated, and its
 * first segment names the group, such as bg, debloat, gpu, net or power. Other code can compare
 * against a constant by name, or walk All to go through every identifier. The class holds no other
 * state and needs no call order, because the array is built once by the type's static
 * initialization.
 */
namespace EvraFen.Catalog;

/// <summary>
/// Public const values are copied into each assembly compiled against them, so a changed string
/// here reaches dependent assemblies only once they are rebuilt. Adding an identifier means adding
/// both a constant and its entry in All, since nothing ties the two together.
/// </summary>
public static class TweakIds
{
        /// <summary>
        /// Nine bg identifiers open the list. Across the whole class the constants run in ascending
        /// ordinal order of their string values, and All repeats that order. A new id placed at its
        /// sorted position in both places keeps the two aligned.
        /// </summary>
        public const string BgDoHttponly = "bg.do.httponly";
        public const string BgEdgePreloadOff = "bg.edge.preload.off";
        public const string BgNotificationsGame = "bg.notifications.game";
        public const string BgRecallOff = "bg.recall.off";
        public const string BgSearchExcludeGames = "bg.search.exclude-games";
        public const string BgStartupItems = "bg.startup.items";
        public const string BgTasksAppraiserOff = "bg.tasks.appraiser.off";
        public const string BgTasksCeipOff = "bg.tasks.ceip.off";
        public const string BgTelemetryRequired = "bg.telemetry.required";
        /// <summary>
        /// All 32 debloat identifiers share the debloat.app prefix followed by one name segment. A
        /// prefix check on "debloat.app." therefore matches exactly this block of constants and no
        /// other.
        /// </summary>
        public const string DebloatAppClipchamp = "debloat.app.clipchamp";
        public const string DebloatAppClock = "debloat.app.clock";
        public const string DebloatAppCopilot = "debloat.app.copilot";
        public const string DebloatAppCortana = "debloat.app.cortana";
        public const string DebloatAppCrossdevice = "debloat.app.crossdevice";
        public const string DebloatAppDevhome = "debloat.app.devhome";
        public const string DebloatAppFeedbackhub = "debloat.app.feedbackhub";
        public const string DebloatAppGamebar = "debloat.app.gamebar";
        public const string DebloatAppGethelp = "debloat.app.gethelp";
        public const string DebloatAppJournal = "debloat.app.journal";
        public const string DebloatAppMail = "debloat.app.mail";
        public const string DebloatAppMaps = "debloat.app.maps";
        public const string DebloatAppMediaplayer = "debloat.app.mediaplayer";
        public const string DebloatAppMixedreality = "debloat.app.mixedreality";
        public const string DebloatAppMovies = "debloat.app.movies";
        public const string DebloatAppNews = "debloat.app.news";
        public const string DebloatAppOfficehub = "debloat.app.officehub";
        public const string DebloatAppOutlook = "debloat.app.outlook";
        public const string DebloatAppPeople = "debloat.app.people";
        public const string DebloatAppPhonelink = "debloat.app.phonelink";
        public const string DebloatAppPowerautomate = "debloat.app.powerautomate";
        public const string DebloatAppQuickassist = "debloat.app.quickassist";
        public const string DebloatAppSkype = "debloat.app.skype";
        public const string DebloatAppSolitaire = "debloat.app.solitaire";
        public const string DebloatAppSoundrecorder = "debloat.app.soundrecorder";
        public const string DebloatAppStickynotes = "debloat.app.stickynotes";
        public const string DebloatAppTeams = "debloat.app.teams";
        public const string DebloatAppTips = "debloat.app.tips";
        public const string DebloatAppTodo = "debloat.app.todo";
        public const string DebloatAppWeather = "debloat.app.weather";
        public const string DebloatAppWidgets = "debloat.app.widgets";
        public const string DebloatAppXboxapp = "debloat.app.xboxapp";
        /// <summary>
        /// display.refresh.max is the only identifier in its group.
        /// </summary>
        public const string DisplayRefreshMax = "display.refresh.max";
        /// <summary>
        /// The nineteen dtx identifiers split by second segment into bcd (ten), ifeo (one), sec
        /// (five) and sys (three).
        /// </summary>
        public const string DtxBcdApic = "dtx.bcd.apic";
        public const string DtxBcdConfigaccess = "dtx.bcd.configaccess";
        public const string DtxBcdCpuRamLimit = "dtx.bcd.cpu-ram-limit";
        public const string DtxBcdDebug = "dtx.bcd.debug";
        public const string DtxBcdElam = "dtx.bcd.elam";
        public const string DtxBcdIncreaseuserva = "dtx.bcd.increaseuserva";
        public const string DtxBcdMsi = "dtx.bcd.msi";
        public const string DtxBcdSigning = "dtx.bcd.signing";
        public const string DtxBcdTscsyncpolicy = "dtx.bcd.tscsyncpolicy";
        public const string DtxBcdUseplatformclock = "dtx.bcd.useplatformclock";
        public const string DtxIfeoSystem = "dtx.ifeo.system";
        public const string DtxSecDefender = "dtx.sec.defender";
        public const string DtxSecSmartscreen = "dtx.sec.smartscreen";
        public const string DtxSecSpectre = "dtx.sec.spectre";
        public const string DtxSecUac = "dtx.sec.uac";
        public const string DtxSecWu = "dtx.sec.wu";
        public const string DtxSysMmcss = "dtx.sys.mmcss";
        public const string DtxSysPagefile = "dtx.sys.pagefile";
        public const string DtxSysTrim = "dtx.sys.trim";
        /// <summary>
        /// Nine gpu identifiers. The last segment is often on or off, but highperf and a hyphenated
        /// suffix also occur, so code should not assume a fixed set of endings.
        /// </summary>
        public const string GpuCaptureBackgroundOff = "gpu.capture-background.off";
        public const string GpuGamedvrOff = "gpu.gamedvr.off";
        public const string GpuGamemodeOn = "gpu.gamemode.on";
        public const string GpuHagsOn = "gpu.hags.on";
        public const string GpuMpoOff = "gpu.mpo.off";
        /// <summary>
        /// gpu.mpo.off is a prefix of this value, so a StartsWith match on it would catch both ids,
        /// while exact comparison keeps them apart. The shorter value sorts first in ordinal order,
        /// which is why this one is listed second.
        /// </summary>
        public const string GpuMpoOff24h2 = "gpu.mpo.off-24h2";
        public const string GpuPrefHighperf = "gpu.pref.highperf";
        public const string GpuVrrOn = "gpu.vrr.on";
        public const string GpuWindowedOptOn = "gpu.windowed-opt.on";
        /// <summary>
        /// Five input identifiers. Three of them share input.msi and differ only in the last
        /// segment: gpu, nic or usb.
        /// </summary>
        public const string InputA11yHotkeysOff = "input.a11y-hotkeys.off";
        public const string InputMouseAccelOff = "input.mouse-accel.off";
        public const string InputMsiGpu = "input.msi.gpu";
        public const string InputMsiNic = "input.msi.nic";
        public const string InputMsiUsb = "input.msi.usb";
        /// <summary>
        /// mem.compression.off is the lone mem identifier.
        /// </summary>
        public const string MemCompressionOff = "mem.compression.off";
        /// <summary>
        /// Six net identifiers, three of them under net.nic.
        /// </summary>
        public const string NetDnsProvider = "net.dns.provider";
        public const string NetNicEeeOff = "net.nic.eee.off";
        public const string NetNicGreenOff = "net.nic.green.off";
        public const string NetNicIntmodOff = "net.nic.intmod.off";
        public const string NetQosDscp = "net.qos.dscp";
        public const string NetRssOn = "net.rss.on";
        /// <summary>
        /// Seven power identifiers. Five end their last segment in -ac, and digits such as 100 can
        /// sit inside a segment. fastboot.off and plan.highperf carry no suffix.
        /// </summary>
        public const string PowerCpuMinstate100Ac = "power.cpu-minstate.100-ac";
        public const string PowerFastbootOff = "power.fastboot.off";
        public const string PowerOverlayBestperfAc = "power.overlay.bestperf-ac";
        public const string PowerPcieAspmOffAc = "power.pcie-aspm.off-ac";
        public const string PowerPlanHighperf = "power.plan.highperf";
        public const string PowerUsbSuspendOffAc = "power.usb-suspend.off-ac";
        public const string PowerWifiPsmMaxperfAc = "power.wifi-psm.maxperf-ac";
        /// <summary>
        /// prio.ifeo.cpu shares the ifeo segment with dtx.ifeo.system but sits in a different
        /// first-segment group, so grouping by the first segment keeps the two apart.
        /// </summary>
        public const string PrioIfeoCpu = "prio.ifeo.cpu";
        /// <summary>
        /// session.agent has only two segments, so code that splits ids on dots cannot assume a
        /// third segment exists.
        /// </summary>
        public const string SessionAgent = "session.agent";
        /// <summary>
        /// Two visual identifiers close the sorted list.
        /// </summary>
        public const string VisualEffectsPerf = "visual.effects.perf";
        public const string VisualTransparencyOff = "visual.transparency.off";

        /// <summary>
        /// Lists each of the 93 constants once, in declaration order and with no duplicates, so All
        /// is also sorted by value. The collection expression builds a plain string array. An id
        /// declared above but left out here would be invisible to any code that enumerates All, and
        /// nothing in this class checks that the two stay in step.
        /// </summary>
        public static readonly string[] All = [
                BgDoHttponly,
                BgEdgePreloadOff,
                BgNotificationsGame,
                BgRecallOff,
                BgSearchExcludeGames,
                BgStartupItems,
                BgTasksAppraiserOff,
                BgTasksCeipOff,
                BgTelemetryRequired,
                DebloatAppClipchamp,
                DebloatAppClock,
                DebloatAppCopilot,
                DebloatAppCortana,
                DebloatAppCrossdevice,
                DebloatAppDevhome,
                DebloatAppFeedbackhub,
                DebloatAppGamebar,
                DebloatAppGethelp,
                DebloatAppJournal,
                DebloatAppMail,
                DebloatAppMaps,
                DebloatAppMediaplayer,
                DebloatAppMixedreality,
                DebloatAppMovies,
                DebloatAppNews,
                DebloatAppOfficehub,
                DebloatAppOutlook,
                DebloatAppPeople,
                DebloatAppPhonelink,
                DebloatAppPowerautomate,
                DebloatAppQuickassist,
                DebloatAppSkype,
                DebloatAppSolitaire,
                DebloatAppSoundrecorder,
                DebloatAppStickynotes,
                DebloatAppTeams,
                DebloatAppTips,
                DebloatAppTodo,
                DebloatAppWeather,
                DebloatAppWidgets,
                DebloatAppXboxapp,
                DisplayRefreshMax,
                DtxBcdApic,
                DtxBcdConfigaccess,
                DtxBcdCpuRamLimit,
                DtxBcdDebug,
                DtxBcdElam,
                DtxBcdIncreaseuserva,
                DtxBcdMsi,
                DtxBcdSigning,
                DtxBcdTscsyncpolicy,
                DtxBcdUseplatformclock,
                DtxIfeoSystem,
                DtxSecDefender,
                DtxSecSmartscreen,
                DtxSecSpectre,
                DtxSecUac,
                DtxSecWu,
                DtxSysMmcss,
                DtxSysPagefile,
                DtxSysTrim,
                GpuCaptureBackgroundOff,
                GpuGamedvrOff,
                GpuGamemodeOn,
                GpuHagsOn,
                GpuMpoOff,
                GpuMpoOff24h2,
                GpuPrefHighperf,
                GpuVrrOn,
                GpuWindowedOptOn,
                InputA11yHotkeysOff,
                InputMouseAccelOff,
                InputMsiGpu,
                InputMsiNic,
                InputMsiUsb,
                MemCompressionOff,
                NetDnsProvider,
                NetNicEeeOff,
                NetNicGreenOff,
                NetNicIntmodOff,
                NetQosDscp,
                NetRssOn,
                PowerCpuMinstate100Ac,
                PowerFastbootOff,
                PowerOverlayBestperfAc,
                PowerPcieAspmOffAc,
                PowerPlanHighperf,
                PowerUsbSuspendOffAc,
                PowerWifiPsmMaxperfAc,
                PrioIfeoCpu,
                SessionAgent,
                VisualEffectsPerf,
                VisualTransparencyOff,
                ];
}

/*
 * Runs the ship around a list of moons with no player input, as a state machine advanced by each
 * call to Tick. Start builds the plan from the moon list and the AutoSurvey config. RunStep then
 * carries out one step of the current state per call: orbit, route, travel, pull the lever, land,
 * wait for the landing line, linger, take off, and back to orbit. Each state is timed from the
 * moment Go entered it. The survey learns that a landing was recorded by watching
 * LandingLog.Serial change. Stop returns everything to Off and clears the forced-logging flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace OddsDump
{
    // Drives the ship around the chosen moons unattended: Ctrl+Shift+F10 starts, Ctrl+Shift+F10 again stops.
    // It routes, pulls the lever, waits for the landing to be logged and takes off again, on the host
    // while hosting; if the game is left it stops.
    internal static class AutoSurvey
    {
        /// <summary>
        /// Off means idle and every other value means a survey is running; only Go and Stop change
        /// it.
        /// </summary>
        private static Step _step = Step.Off;
        internal static bool Running { get { return _step != Step.Off; } }
        /// <summary>
        /// The landing order is the filtered moon list repeated once per round, so moons A and B
        /// with LandingsPerMoon 3 give A,B,A,B,A,B. _index points at the current entry.
        /// </summary>
        private static List<SelectableLevel> _plan = new List<SelectableLevel>();
        private static int _index;
        /// <summary>
        /// _stepAt is when the current step began, and InStep measures from it. A _stableSince of
        /// -1 means the orbit readiness window has not started.
        /// </summary>
        private static float _stepAt, _stableSince = -1f;
        /// <summary>
        /// This is LandingLog.Serial taken right after the lever pull; WaitLog treats any later
        /// change as this landing's line.
        /// </summary>
        private static int _logSerialAtLanding;
        /// <summary>
        /// Stop reports these counts: _done counts logged landings, and _failed counts skips plus
        /// landings that were left without a log line.
        /// </summary>
        private static int _done, _failed;
        private static StartMatchLever _lever;
        /// <summary>
        /// The chat method is looked up by reflection on the first Say and reused after that.
        /// </summary>
        private static MethodInfo _chat;

        internal static void Tick()
        {
            try
            {
                var kb = Keyboard.current;
                // The toggle fires only on the frame F10 goes down while Ctrl and Shift are both
                // held.
                if (kb != null && kb.f10Key.wasPressedThisFrame && kb.ctrlKey.isPressed && kb.shiftKey.isPressed)
                {
                    if (Running) Stop("stopped by you"); else Start();
                }
                if (Running) RunStep();
            }
            catch (Exception e)
            {
                // Any exception ends the survey instead of being thrown again on every following
                // tick.
                Stop("error: " + e.Message);
                Plugin.Log.LogError("AutoSurvey: " + e);
            }
        }

        private static void Start()
        {
            var sor = StartOfRound.Instance;
            var nm = NetworkManager.Singleton;
            // The survey needs to be the server, because routing goes through ChangeLevelServerRpc
            // and the lever is pulled locally.
            if (sor == null || nm == null || !nm.IsServer)
            {
                Say("AutoSurvey: host a game first.");
                return;
            }
            if (!sor.inShipPhase)
            {
                Say("AutoSurvey: start it in orbit.");
                return;
            }
            // Both lists are split on commas, trimmed, stripped of empty entries and compared
            // without regard to case, so " rend, ,Titan" gives {rend, Titan}.
            var exclude = new HashSet<string>(Plugin.SurveyExclude.Value.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0), StringComparer.OrdinalIgnoreCase);
            var only = new HashSet<string>(Plugin.SurveyOnly.Value.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0), StringComparer.OrdinalIgnoreCase);
            // A moon is kept when it is non-null, its level ID is not 3, it has time, it is not
            // the CompanyBuilding scene, it is not excluded, and, if the only-list is non-empty,
            // it is on that list.
            var levels = sor.levels
                .Where(l => l != null && l.levelID != 3 && l.planetHasTime && l.sceneName != "CompanyBuilding"
                    && !Matches(exclude, l) && (only.Count == 0 || Matches(only, l)))
                .ToList();
            if (levels.Count == 0)
            {
                Say("AutoSurvey: no moons to visit (check SurveyOnly / SurveyExclude).");
                return;
            }
            _plan.Clear();
            // Math.Max gives at least one round even when the config is 0 or negative.
            for (int round = 0; round < Math.Max(1, Plugin.SurveyLandingsPerMoon.Value); round++)
                _plan.AddRange(levels);
            _index = 0;
            _done = 0;
            _failed = 0;
            // The lever is found once here; RunStep looks it up again if the reference is lost.
            _lever = UnityEngine.Object.FindObjectOfType<StartMatchLever>();
            if (_lever == null) { Say("AutoSurvey: ship lever not found."); _plan.Clear(); return; }
            Plugin.LogLandingsForced = true;
            // The survey begins in Orbit, so even the first route waits for the four-second ready
            // window.
            Go(Step.Orbit);
            Plugin.Log.LogInfo("AutoSurvey: started, " + levels.Count + " moons x " + Plugin.SurveyLandingsPerMoon.Value + " = " + _plan.Count
                + " landings: " + string.Join(", ", levels.Select(l => l.PlanetName)));
            Say("AutoSurvey: started, " + _plan.Count + " landings (" + levels.Count + " moons). Ctrl+Shift+F10 stops it.");
        }

        // "220 Rend" matches exclude entry "220 Rend" or bare "Rend".
        private static bool Matches(HashSet<string> set, SelectableLevel l)
        {
            if (set.Contains(l.PlanetName ?? "")) return true;
            var pn = l.PlanetName ?? "";
            // The bare-name check uses the text after the first space and only applies when that
            // space is not at index 0.
            int sp = pn.IndexOf(' ');
            return sp > 0 && set.Contains(pn.Substring(sp + 1));
        }

        private static void Stop(string why)
        {
            // A second Stop, or an exception after stopping, does nothing, so the summary is
            // reported only once.
            if (!Running) return;
            _step = Step.Off;
            Plugin.LogLandingsForced = false;
            Plugin.Log.LogInfo("AutoSurvey: " + why + ". " + _done + " landings logged, " + _failed + " skipped.");
            Say("AutoSurvey: " + why + ". " + _done + " landings logged, " + _failed + " skipped.");
        }

        /// <summary>
        /// Every transition resets both the step clock and the stability timer, so all timeouts
        /// count from entering the step.
        /// </summary>
        private static void Go(Step s) { _step = s; _stepAt = Time.time; _stableSince = -1f; }
        private static float InStep { get { return Time.time - _stepAt; } }

        /// <summary>
        /// Each call does at most one transition; a break means waiting for the next call.
        /// </summary>
        private static void RunStep()
        {
            var sor = StartOfRound.Instance;
            var tod = TimeOfDay.Instance;
            // A missing StartOfRound means the session is gone, so the survey ends.
            if (sor == null) { Stop("left the game"); return; }
            if (_lever == null) _lever = UnityEngine.Object.FindObjectOfType<StartMatchLever>();
            var player = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;

            switch (_step)
            {
                case Step.Orbit:
                {
                    bool ready = sor.inShipPhase && !sor.shipIsLeaving && !sor.travellingToNewLevel
                        && !sor.newGameIsLoading && !sor.firingPlayersCutsceneRunning
                        && _lever != null && _lever.triggerScript != null && _lever.triggerScript.interactable
                        && player != null && !player.isPlayerDead;
                    // A single failed condition restarts the readiness window. If the ship is not
                    // ready for 180 s, the survey stops.
                    if (!ready)
                    {
                        _stableSince = -1f;
                        if (InStep > 180f) Stop("ship never got ready in orbit");
                        break;
                    }
                    if (_stableSince < 0f) _stableSince = Time.time;
                    // The ship must stay ready for 4 s without a break. For example, if it is
                    // ready at t=100, drops out at 102 and is ready again at 102.5, routing
                    // happens no earlier than 106.5.
                    if (Time.time - _stableSince < 4f) break;
                    // The end of the plan is checked only here, after the ship has settled back in
                    // orbit.
                    if (_index >= _plan.Count) { Stop("finished"); break; }
                    Go(Step.Route);
                    break;
                }
                case Step.Route:
                {
                    var dest = _plan[_index];
                    var term = UnityEngine.Object.FindObjectOfType<Terminal>();
                    int credits = term != null ? term.groupCredits : 0;
                    // The RPC is sent only when the moon differs. Repeat landings on the current
                    // moon go straight to Travel. Credits come from the terminal, or 0 if there is
                    // none.
                    if (sor.currentLevelID != dest.levelID) sor.ChangeLevelServerRpc(dest.levelID, credits);
                    Plugin.Log.LogInfo("AutoSurvey: " + (_index + 1) + "/" + _plan.Count + " routing to " + dest.PlanetName);
                    Go(Step.Travel);
                    break;
                }
                case Step.Travel:
                {
                    // A 1.5 s grace period gives travellingToNewLevel time to turn true after the
                    // RPC.
                    if (InStep < 1.5f) break;
                    // The checks run in order, each with its own timeout measured from the start
                    // of Travel: 60 s while travelling, then 10 s for a wrong level, then 30 s for
                    // the lever. After a timeout, that plan entry is skipped.
                    if (sor.travellingToNewLevel) { if (InStep > 60f) Skip("routing never finished"); break; }
                    if (sor.currentLevelID != _plan[_index].levelID) { if (InStep > 10f) Skip("route was refused"); break; }
                    if (!_lever.triggerScript.interactable) { if (InStep > 30f) Skip("lever not usable after routing"); break; }
                    Go(Step.Pull);
                    break;
                }
                case Step.Pull:
                    if (InStep < 1f) break;
                    _lever.LeverAnimation();
                    _lever.PullLever();
                    // The snapshot is taken after the pull, so only a line written for this
                    // landing changes it.
                    _logSerialAtLanding = LandingLog.Serial;
                    Go(Step.Landing);
                    break;
                case Step.Landing:
                {
                    // This is the same landed test LandingLog uses, so its 8 s scan timer starts
                    // at about the same moment.
                    if (sor.shipHasLanded && !sor.inShipPhase) { Go(Step.WaitLog); break; }
                    // A stuck landing ends the whole survey, not just this entry.
                    if (InStep > 150f) Stop("landing on " + _plan[_index].PlanetName + " took over 150 s; stopped so nothing breaks (check the log)");
                    break;
                }
                case Step.WaitLog:
                {
                    if (LandingLog.Serial != _logSerialAtLanding) { _done++; Go(Step.Linger); break; }
                    // Skip already moves to Orbit and advances _index.
                    if (sor.inShipPhase) { Skip("ship left before the landing was logged"); Go(Step.Orbit); break; }
                    // A landing with no log line after 30 s is still counted in _failed, and the
                    // ship leaves through Linger.
                    if (InStep > 30f) { _failed++; Plugin.Log.LogWarning("AutoSurvey: no landing log on " + _plan[_index].PlanetName + " after 30 s; leaving anyway"); Go(Step.Linger); }
                    break;
                }
                case Step.Linger:
                {
                    // The stay counts from entering Linger (after the log, or after the 30 s
                    // wait), clamped to at least 0 s.
                    if (InStep < Mathf.Max(0f, Plugin.SurveySecondsOnMoon.Value)) break;
                    // Before takeoff, quotaFulfilled is raised to profitQuota and the quota
                    // display is refreshed.
                    if (tod != null && tod.quotaFulfilled < tod.profitQuota) { tod.quotaFulfilled = tod.profitQuota; tod.UpdateProfitQuotaCurrentTime(); }
                    // If the player is dead or the ship is already leaving or in orbit, this entry
                    // is finished without pulling.
                    if (player == null || player.isPlayerDead || sor.inShipPhase || sor.shipIsLeaving) { Next(); Go(Step.Orbit); break; }
                    // The lever gets up to 40 s into Linger to become usable; after that it is
                    // pulled anyway.
                    if (!_lever.triggerScript.interactable && InStep < 40f) break;
                    _lever.LeverAnimation();   // same effect as a player pulling the lever at the ship
                    _lever.PullLever();
                    Go(Step.Leave);
                    break;
                }
                case Step.Leave:
                    if (sor.inShipPhase || sor.shipIsLeaving) { Next(); Go(Step.Orbit); break; }
                    // Going back to Linger means the full SecondsOnMoon wait runs again before the
                    // next pull.
                    if (InStep > 20f) { Plugin.Log.LogWarning("AutoSurvey: lever didn't start the takeoff; trying again"); Go(Step.Linger); }
                    break;
            }
        }

        /// <summary>
        /// Progress is posted every fifth entry and at the last one; with 12 entries that is at 5,
        /// 10 and 12.
        /// </summary>
        private static void Next()
        {
            _index++;
            if (_index % 5 == 0 || _index == _plan.Count)
                Say("AutoSurvey: " + _index + "/" + _plan.Count + " done (" + _done + " logged).");
        }

        /// <summary>
        /// A skipped entry is not retried; the plan moves on to the next entry.
        /// </summary>
        private static void Skip(string why)
        {
            _failed++;
            Plugin.Log.LogWarning("AutoSurvey: skipping " + _plan[_index].PlanetName + ": " + why);
            _index++;
            Go(Step.Orbit);
        }

        /// <summary>
        /// Messages go into the game chat through reflection, wrapped in a color tag. Any failure
        /// is swallowed, so a message can never interrupt the survey.
        /// </summary>
        private static void Say(string text)
        {
            try
            {
                var hud = HUDManager.Instance;
                if (hud == null) return;
                if (_chat == null) _chat = AccessTools.Method(typeof(HUDManager), "AddChatMessage");
                _chat.Invoke(hud, new object[] { "<color=#c8a0ff>" + text + "</color>", "", -1, false });
            }
            catch { }
        }

        private enum Step
        {
            Off = 0,
            Route = 1,
            Travel = 2,
            Pull = 3,
            Landing = 4,
            WaitLog = 5,
            Linger = 6,
            Leave = 7,
            Orbit = 8,
        }
    }
}

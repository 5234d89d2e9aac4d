/*
 * Carries all history traffic over one string channel named "History". Each message starts with a
 * type letter and a '|'. The host answers an "R" request by packing the snapshot and sending its
 * numbered pieces to the asking client alone, and it broadcasts V, F and N messages as things
 * happen. Clients switch on the first character and hand the parsed payload to Store. _syncToken
 * retires timers left over from earlier join attempts, and _gotSnapshot ends the retry chain once
 * a full snapshot arrives.
 */
using System;
using LethalNetworkAPI;

namespace MoonHistory
{
    // Host to clients: the run record as chunked packed JSON, each new visit, firings and
    // new runs. Clients: a timed snapshot request after joining, asked once more if the
    // host stays silent. Every step is wrapped so nothing here can break the game.
    internal static class Net
    {
        private const float FirstRequestDelay = 3f;
        private const float RetryAfter = 10f;
        /// <summary>
        /// Stays null if Connect fails; CanSend and StartClientSync both check it, so every send
        /// and request path does nothing.
        /// </summary>
        private static LNetworkMessage<string> _msg;
        private static readonly ChunkAssembler Assembler = new ChunkAssembler();
        /// <summary>
        /// Each StartClientSync increments this, and every timer it schedules keeps its own copy. A
        /// callback from an older attempt returns early: after joining twice, the first attempt's
        /// retry sees token 1 against 2 and stops.
        /// </summary>
        private static int _syncToken;
        private static bool _gotSnapshot;

        internal static void Init()
        {
            Safe.Optional("Net.Init", () =>
            {
                _msg = LNetworkMessage<string>.Connect("History", OnServer, OnClient);
            });
            if (_msg == null) Plugin.Log.LogWarning("Networking failed to set up: this run's history won't be shared with other players");
        }

        /// <summary>
        /// Every condition must hold, so only a host with the mod enabled and SendToClients on ever
        /// sends.
        /// </summary>
        private static bool CanSend => _msg != null && Game.IsServer && Store.Enabled && Cfg.SendToClients.Value;

        internal static void SendVisit(Visit v)
        {
            if (!CanSend) return;
            // The client drops the first two characters ("V|") and parses the rest as one visit's
            // JSON.
            Safe.Optional("Net.SendVisit", () => { _msg.SendClients("V|" + v.ToJson()); });
        }

        internal static void SendFired(string visitId, string newRunId)
        {
            if (!CanSend) return;
            // The client turns an empty first field into a null visit id.
            Safe.Optional("Net.SendFired", () => { _msg.SendClients("F|" + visitId + "|" + newRunId); });
        }

        internal static void SendNewRun(string runId)
        {
            if (!CanSend) return;
            Safe.Optional("Net.SendNewRun", () => { _msg.SendClients("N|" + runId); });
        }

        // ---------------------------------------------------------------- host

        private static void OnServer(string data, ulong clientId)
        {
            Safe.Optional("Net.OnServer", () =>
            {
                // Only the exact text "R" counts as a request; anything else a client sends is
                // ignored.
                if (data != "R" || !CanSend) return;
                var json = Store.SnapshotJson();
                if (json == null) return;
                // Base64 text holds no '|', so a piece can't break the message format. Split
                // returns at least one piece, so the count sent is never zero.
                var pieces = Chunks.Split(Chunks.Pack(json));
                // An eight-character transfer id lets the client's assembler tell this transfer's
                // pieces from any earlier one's. Each message reads "S|id|index|count|piece".
                var xfer = Guid.NewGuid().ToString("N").Substring(0, 8);
                for (var i = 0; i < pieces.Count; i++)
                    _msg.SendClient("S|" + xfer + "|" + i + "|" + pieces.Count + "|" + pieces[i], clientId);
                Plugin.Log.LogInfo("Sent this run's history to client " + clientId + ": " +
                    Store.Run.Visits.Count + " visit(s), " + json.Length + " characters in " + pieces.Count + " piece(s)");
            });
        }

        // --------------------------------------------------------------- client

        internal static void StartClientSync()
        {
            Assembler.Reset();
            _gotSnapshot = false;
            var token = ++_syncToken;
            // Without a channel, the status is NoHostMod at once and no timers start.
            if (_msg == null) { Store.OnSyncResult(RunStatus.NoHostMod); return; }
            Runner.After(FirstRequestDelay, "Net.Request", () =>
            {
                // A host never requests its own snapshot.
                if (token != _syncToken || Game.IsServer) return;
                Request();
                Runner.After(RetryAfter, "Net.Retry", () =>
                {
                    if (token != _syncToken || _gotSnapshot) return;
                    Plugin.Log.LogInfo("No reply from the host yet; asking once more");
                    Request();
                    Runner.After(RetryAfter, "Net.GiveUp", () =>
                    {
                        if (token != _syncToken || _gotSnapshot) return;
                        // Runs 23 seconds after StartClientSync (3 + 10 + 10) with still no full
                        // snapshot. If any piece arrived or Store reports the host has the mod, it
                        // is SyncFailed; otherwise NoHostMod.
                        Store.OnSyncResult(Assembler.Started || Store.HostHasMod ? RunStatus.SyncFailed : RunStatus.NoHostMod);
                    });
                });
            });
        }

        private static void Request() => Safe.Optional("Net.Request", () => _msg.SendServer("R"));

        private static void OnClient(string data)
        {
            Safe.Optional("Net.OnClient", () =>
            {
                if (string.IsNullOrEmpty(data) || Game.IsServer || !Store.Enabled) return;
                var type = data[0];
                // The payload starts after the letter and separator: "N|abc" gives "abc", and a
                // bare "N" gives "".
                var rest = data.Length > 2 ? data.Substring(2) : "";
                switch (type)
                {
                    case 'S':
                    {
                        // The split stops at four parts, so everything after the third '|' stays
                        // whole in p[3] as the piece.
                        var p = rest.Split(new[] { '|' }, 4);
                        if (p.Length < 4) return;
                        // Returns null until every index of this transfer is present.
                        var text = Assembler.Add(p[0], int.Parse(p[1]), int.Parse(p[2]), p[3]);
                        if (text == null) return;
                        _gotSnapshot = true;
                        Store.OnSnapshot(RunRecord.FromJson(Chunks.Unpack(text)));
                        break;
                    }
                    case 'V':
                        Store.OnHostVisit(Visit.FromJson(rest));
                        break;
                    case 'F':
                    {
                        var p = rest.Split('|');
                        // A missing or empty field is passed on as null.
                        Store.OnHostFired(p.Length > 0 && p[0].Length > 0 ? p[0] : null,
                                          p.Length > 1 ? p[1] : null);
                        break;
                    }
                    case 'N':
                        Store.OnHostNewRun(rest);
                        break;
                }
            });
        }
    }
}

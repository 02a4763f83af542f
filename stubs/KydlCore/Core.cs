// Stand-in for the core mod KydlCore (com.velvemex.KydlCore): its feature registry, command dispatcher and clock contract.
using System;
using System.Collections.Generic;
using System.Linq;

namespace KydlCore.Core
{
    public interface IClock
    {
        float Now { get; }
    }

    /// <summary>One switchable part of a mod.</summary>
    public interface IFeature
    {
        string Id { get; }
        bool IsEnabled();
        bool Start();
        bool Stop();
    }

    public enum ResponseStatus { Ok, Unchanged, Failed }

    public sealed class Response
    {
        public ResponseStatus Status { get; }
        public string Reason { get; }
        public bool IsSuccess => Status != ResponseStatus.Failed;
        private Response(ResponseStatus status, string reason) { Status = status; Reason = reason; }
        public static Response Ok(string reason) => new Response(ResponseStatus.Ok, reason);
        public static Response Unchanged(string reason) => new Response(ResponseStatus.Unchanged, reason);
        public static Response Failed(string reason) => new Response(ResponseStatus.Failed, reason);
        public override string ToString() => Status + ": " + Reason;
    }

    /// <summary>The features of a mod: starts the enabled ones that are not running and stops the running ones that are disabled.</summary>
    public sealed class FeatureRegistry
    {
        private static readonly BepInEx.Logging.ManualLogSource Log = new BepInEx.Logging.ManualLogSource("KydlCore");
        private readonly Action<string> _trace;
        private readonly List<IFeature> _features = new List<IFeature>();
        private readonly HashSet<string> _running = new HashSet<string>();

        public FeatureRegistry(Action<string> trace) { _trace = trace ?? (_ => { }); }

        public IEnumerable<IFeature> All => _features.ToList();
        public int Count => _features.Count;
        public bool IsRunning(string id) => _running.Contains(id ?? "");

        public Response Add(IFeature feature)
        {
            if (feature == null || string.IsNullOrEmpty(feature.Id)) return Response.Failed("a feature needs an id");
            if (_features.Any(f => f.Id == feature.Id)) return Response.Failed("feature '" + feature.Id + "' is already added");
            _features.Add(feature);
            _trace("FeatureRegistry: added '" + feature.Id + "'");
            return Response.Ok("added '" + feature.Id + "'");
        }

        public Response Refresh()
        {
            var started = new List<string>();
            var stopped = new List<string>();
            var failed = new List<string>();
            foreach (IFeature f in _features.ToList())
            {
                bool running = _running.Contains(f.Id);
                bool enabled;
                try { enabled = f.IsEnabled(); }
                catch (Exception e) { failed.Add(f.Id + " (IsEnabled threw " + e.Message + ")"); continue; }
                if (enabled == running) continue;
                string step = enabled ? "start" : "stop";
                try
                {
                    if (!(enabled ? f.Start() : f.Stop())) { failed.Add(f.Id + " (" + step + " failed)"); continue; }
                }
                catch (Exception e) { failed.Add(f.Id + " (" + step + " threw " + e.Message + ")"); continue; }
                if (enabled) { _running.Add(f.Id); started.Add(f.Id); } else { _running.Remove(f.Id); stopped.Add(f.Id); }
            }
            string summary = "started [" + string.Join(", ", started) + "], stopped [" + string.Join(", ", stopped) + "]";
            _trace("FeatureRegistry: refresh - " + summary + (failed.Count > 0 ? ", failed [" + string.Join(", ", failed) + "]" : ""));
            if (started.Count + stopped.Count + failed.Count > 0) Log.LogInfo("FeatureRegistry: " + summary + " of " + _features.Count + " feature(s)");
            if (failed.Count > 0) return Response.Failed("features failed: " + string.Join(", ", failed) + "; " + summary);
            return started.Count + stopped.Count > 0 ? Response.Ok(summary) : Response.Unchanged("nothing to change");
        }

        public Response StopAll()
        {
            var failed = new List<string>();
            foreach (IFeature f in _features.Where(f => _running.Contains(f.Id)).ToList())
            {
                try { if (f.Stop()) _running.Remove(f.Id); else failed.Add(f.Id); }
                catch (Exception e) { failed.Add(f.Id + " (" + e.Message + ")"); }
            }
            Log.LogInfo("FeatureRegistry: stopped all " + _features.Count + " feature(s)" + (failed.Count > 0 ? ", except " + string.Join(", ", failed) : ""));
            return failed.Count > 0 ? Response.Failed("could not stop: " + string.Join(", ", failed)) : Response.Ok("all features stopped");
        }
    }

    /// <summary>The shared command dispatcher; the mod only builds it with its trace.</summary>
    public sealed class CommandDispatcher
    {
        private readonly Action<string> _trace;
        public CommandDispatcher(Action<string> trace) { _trace = trace ?? (_ => { }); _trace("CommandDispatcher: ready"); }
    }
}

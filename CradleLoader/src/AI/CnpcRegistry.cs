/*
 * The custom NPCs that mods declare. ScanModules creates every [CnpcAutoRegistration] class that
 * implements ICnpcRegistrar, lets it register into a context owned by its mod, and keeps each
 * submission under its id. A blank or loader-reserved id is refused, and so is an id another mod
 * already holds; the same mod registering an id again replaces it under a new generation, so
 * bodies spawned from the old declaration are told apart.
 */
using System.Collections.Generic;
using CradleLoader.AI.Registration;
using CradleLoader.Content;
using CradleLoader.Res.Pxls;

namespace CradleLoader.AI
{
    internal static class CnpcRegistry
    {
        internal sealed class Entry
        {
            internal Entry(CnpcSubmission submission, int generation)
            {
                Declaration = submission.Definition;
                Resource = submission.Resource;
                Owner = submission.Owner;
                Generation = generation;
            }

            internal CnpcDefinition Declaration { get; }
            internal System.Func<PxlsCharacterHandle> Resource { get; }
            internal string Owner { get; }
            internal int Generation { get; }
            internal NpcBodyKind Kind => NpcBodyKind.NonPlayer;
            /// <summary>The fact a fresh body of this NPC freezes.</summary>
            internal NpcFactKey BodySpecification => NpcFactKey.RunActor(Declaration.Id);
        }

        private static readonly Dictionary<string, Entry> entries = new Dictionary<string, Entry>(System.StringComparer.Ordinal);
        private static int generation;

        internal static bool TryGet(string id, out Entry entry)
        {
            entry = null;
            return id != null && entries.TryGetValue(id, out entry);
        }

        internal static void ScanModules()
        {
            ContentRegistrarScanner.ScanAndRun<CnpcAutoRegistrationAttribute, ICnpcRegistrar>((registrar, type) =>
            {
                var context = new CnpcRegistrationContext(AIReplaceRegistry.OwnerOf(type.Assembly));
                registrar.Register(context);
                foreach (var submission in context.Submissions)
                    Add(submission);
            });
        }

        private static void Add(CnpcSubmission submission)
        {
            string id = submission.Definition.Id;
            if (string.IsNullOrWhiteSpace(id) || BuiltInNpcIds.IsReserved(id))
            {
                Plugin.Logger.LogWarning($"[NPC] CNPC id '{id}' from {submission.Owner} is blank or reserved by the loader; skipped.");
                return;
            }
            if (entries.TryGetValue(id, out var held) && held.Owner != submission.Owner)
            {
                Plugin.Logger.LogWarning($"[NPC] CNPC {id} from {submission.Owner} is already registered by {held.Owner}; skipped.");
                return;
            }
            entries[id] = new Entry(submission, ++generation);
        }
    }
}

/*
 * Collects CNPC definitions, each with a character-resource factory, during one registration pass
 * and tags every submission with the context's owner. Submissions exposes them in registration
 * order.
 */
using System;
using System.Collections.Generic;
using CradleLoader.Res.Pxls;

namespace CradleLoader.AI.Registration
{
    /// <summary>
    /// Collects CNPCs discovered during one automatic CNPC registration pass.
    /// </summary>
    public sealed class CnpcRegistrationContext
    {
        private readonly List<CnpcSubmission> submissions = new List<CnpcSubmission>();

        internal CnpcRegistrationContext(string owner)
        {
            Owner = owner;
        }

        public string Owner { get; }

        /// <summary>
        /// Both arguments are required. Duplicates are not checked, and the factory is stored
        /// without being called.
        /// </summary>
        public void Register(CnpcDefinition definition, Func<PxlsCharacterHandle> characterResource)
        {
            if (definition == null) throw new ArgumentNullException(nameof(definition));
            if (characterResource == null) throw new ArgumentNullException(nameof(characterResource));
            submissions.Add(new CnpcSubmission(definition, characterResource, Owner));
        }

        internal IReadOnlyList<CnpcSubmission> Submissions => submissions;
    }

    /// <summary>
    /// Immutable record of one registration: the definition, its resource factory and the owner
    /// that submitted it.
    /// </summary>
    internal sealed class CnpcSubmission
    {
        internal CnpcSubmission(CnpcDefinition definition, Func<PxlsCharacterHandle> resource, string owner)
        {
            Definition = definition;
            Resource = resource;
            Owner = owner;
        }

        internal CnpcDefinition Definition { get; }
        internal Func<PxlsCharacterHandle> Resource { get; }
        internal string Owner { get; }
    }
}

/*
 * Keeps one shared Form instance per EnemyType and defines the hooks each form overrides. The
 * static constructor fills the registry before any lookup. For and Playable answer from that
 * registry. The same instance serves every transformation into that type, so instance fields
 * persist across uses.
 */
using System.Collections.Generic;
using System.Linq;

namespace EnemyTransform.Forms
{
    internal abstract class Form
    {
        private static readonly Dictionary<EnemyType, Form> registry = new Dictionary<EnemyType, Form>();

        static Form()
        {
            Register(new FilthForm());
            Register(new MinosPrimeForm());
            Register(new GuttertankForm());
        }

        public abstract EnemyType Type { get; }
        public abstract Ability[] Abilities { get; }
        public abstract void Tick(Puppet p, FormInput input);

        public virtual float SpeedScale => 1f;
        public virtual float CameraHeight => 1.5f;
        public virtual bool KeepPhysics => false;
        public virtual bool OwnsFallingAnim => false;
        public virtual bool ShowBodyInFirstPerson => false;
        public virtual FpRigSpec FpRig => null;

        /// <summary>
        /// Joins each input and name with two spaces, for example "LMB  Bite".
        /// </summary>
        public string[] Controls => Abilities.Select(a => a.Input + "  " + a.Name).ToArray();

        public virtual bool Busy(Puppet p) => false;
        public virtual bool PuppetLeads(Puppet p) => false;
        public virtual bool Grounded(Puppet p, FormInput input) => input.Grounded;
        public virtual void Begin(Puppet p) { }
        public virtual void FixedTick(Puppet p) { }
        public virtual void End(Puppet p) { }

        private static void Register(Form f)
        {
            // If two forms report the same Type, the later registration replaces the earlier one.
            registry[f.Type] = f;
        }

        public static Form For(EnemyType t)
        {
            // Returns null for an enemy type with no registered form. TryBegin reports this case
            // as "UNAVAILABLE".
            return registry.TryGetValue(t, out Form form) ? form : null;
        }

        public static bool Playable(EnemyType t) => registry.ContainsKey(t);
    }
}

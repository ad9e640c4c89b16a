/*
 * Maps selected enemy types to fixed display strings. Any other value falls back to its enum
 * member name through ToString, so a type without a case here still yields text.
 */
namespace EnemyTransform
{
    // Display names for enemy types whose enum name reads badly.
    internal static class Names
    {
        public static string Pretty(EnemyType t)
        {
            switch (t)
            {
                case EnemyType.MaliciousFace: return "Maurice";
                case EnemyType.HideousMass: return "Hideous Mass";
                case EnemyType.MinosPrime: return "Minos Prime";
                case EnemyType.SisyphusPrime: return "Sisyphus Prime";
                case EnemyType.GabrielSecond: return "Gabriel (Apostate)";
                case EnemyType.V2Second: return "V2 (Second)";
                case EnemyType.FleshPrison: return "Flesh Prison";
                case EnemyType.FleshPanopticon: return "Flesh Panopticon";
                case EnemyType.CancerousRodent: return "Cancerous Rodent";
                case EnemyType.VeryCancerousRodent: return "Very Cancerous Rodent";
                case EnemyType.BigJohnator: return "Big Johninator";
                case EnemyType.MirrorReaper: return "Mirror Reaper";
                case EnemyType.Mandalore: return "Mysterious Druid Knight";
                case EnemyType.Centaur: return "Earthmover";
                // For example, EnemyType.Filth has no case and comes out as "Filth", while a
                // number with no named member prints as that number.
                default: return t.ToString();
            }
        }
    }
}

/*
 * Holds one control binding for a form: the input that triggers it, its name and a description.
 */
namespace EnemyTransform.Forms
{
    internal readonly struct Ability
    {
        public readonly string Input;
        public readonly string Name;
        public readonly string Description;

        public Ability(string input, string name, string description)
        {
            Input = input;
            Name = name;
            Description = description;
        }
    }
}

/*
 * Defines the fixed crop-to-seed recipes for the shell to register. Each recipe has Amount 2 and
 * Cost 1 at workbench level 1, and its name comes from the seed id. SeedRecipes.All holds five
 * recipes behind the SeedCrafting.Enabled setting.
 */
using System.Collections.Generic;

namespace ZalraRia.Wildroot
{
    /// <summary>A crop-to-seed recipe definition for the shell to register and convert.</summary>
    public sealed class SeedRecipe
    {
        public string Crop { get; }

        public string Seed { get; }

        /// <summary>
        /// These values are shared by every recipe, so a change here changes all five recipes.
        /// </summary>
        public int Amount => 2;

        public int Cost => 1;

        public string Station => "piece_workbench";

        public int StationLevel => 1;

        /// <summary>
        /// Example: the Carrot recipe is named "Recipe_Wildroot_CarrotSeeds".
        /// </summary>
        public string Name => "Recipe_Wildroot_" + Seed;

        /// <summary>
        /// Internal, so the recipe set cannot be extended from outside this assembly.
        /// </summary>
        internal SeedRecipe(string crop, string seed)
        {
            Crop = crop;
            Seed = seed;
        }
    }

    /// <summary>The reference's crop→seed recipe set (seed-crafting credit).</summary>
    public static class SeedRecipes
    {
        /// <summary>Setting gating the recipes.</summary>
        public const string EnabledId = "SeedCrafting.Enabled";

        public static IReadOnlyList<SeedRecipe> All { get; } = new SeedRecipe[]
        {
            new SeedRecipe("Carrot", "CarrotSeeds"),
            new SeedRecipe("Turnip", "TurnipSeeds"),
            new SeedRecipe("Onion", "OnionSeeds"),
            new SeedRecipe("Kale", "KaleSeeds"),
            new SeedRecipe("Poteitr", "PoteitrSeeds"),
        };
    }
}

/*
 * Looks up a SittingProfile for a piece of furniture and returns null when nothing matches. Placed
 * takes an integer id, a rotatable flag and a variation; Public takes a sprite name string. Each
 * lookup first asks SittingCouches and only falls back to the tables here when that returns null.
 * All tables are static readonly fields filled once during type initialization. NativeArtProfiles
 * reuses instances from PlacedProfiles and DirectionalArtProfiles is derived from
 * DirectionalProfiles, so those source tables must be initialized first. LegHeight is a separate
 * piecewise-linear mapping from a pixel value to a height.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MelveLin
{
    /// <summary>
    /// Holds no mutable state: every field is static readonly and is filled by an initializer that
    /// runs once, in textual order, when the type is first used. An exception in any initializer
    /// surfaces as TypeInitializationException, and every later access to any member of the class
    /// then fails for the rest of the process. Such exceptions include a duplicate dictionary key,
    /// an id missing from an indexer lookup, or a null name used as a key.
    /// </summary>
    internal static class SittingCatalog
    {
        /// <summary>
        /// Profiles for items placed with variation 0, keyed by the plain item id; Placed reads
        /// this table only when variation is 0. Keys must be unique because the collection
        /// initializer calls Add, which throws on a repeat and would abort type initialization.
        /// Every row passes 0.50f as the first argument, and the second argument ranges from 7f to
        /// 28f. Ids 50436 and 10420 use the five-argument form with a name string. The rotated rows
        /// for id 10420 are keys 41681 to 41683 in DirectionalProfiles.
        /// </summary>
        private static readonly Dictionary<int, SittingProfile> PlacedProfiles = new Dictionary<int, SittingProfile>
        {
            {50436, new SittingProfile(0.50f, 18f, 1, 0, "beach_furniture_set_9")},
            {3791, new SittingProfile(0.50f, 14f)}, // Smooth Wooden Chair S
            {3797, new SittingProfile(0.50f, 14f)}, // Rough Elven Wood Low Chair S
            {3803, new SittingProfile(0.50f, 14f)}, // Weak Wooden Chair S
            {3969, new SittingProfile(0.50f, 15f)}, // Archeology Chair S
            {3979, new SittingProfile(0.50f, 20f)}, // Nivara Chair S
            {3987, new SittingProfile(0.50f, 18f)}, // Contemporary Chair S
            {3996, new SittingProfile(0.50f, 12f)}, // Elven Wood Chair S
            {4025, new SittingProfile(0.50f, 21f)}, // Dragon Claw Chair S
            {4047, new SittingProfile(0.50f, 22f)}, // Deep Sea Shell Chair S
            {4053, new SittingProfile(0.50f, 23f)}, // Desert Royalty Chair S
            {4064, new SittingProfile(0.50f, 15f)}, // Spring Chair S
            {4072, new SittingProfile(0.50f, 14f)}, // Summer Chair S
            {4079, new SittingProfile(0.50f, 12f)}, // Fall Chair S
            {4087, new SittingProfile(0.50f, 13f)}, // Winter Chair S
            {4112, new SittingProfile(0.50f, 12f)}, // Sporty Chair S
            {4121, new SittingProfile(0.50f, 20f)}, // Calico Cat Chair S
            {4142, new SittingProfile(0.50f, 20f)}, // Elios Chair S
            {4157, new SittingProfile(0.50f, 15f)}, // Pirate Life Chair S
            {4168, new SittingProfile(0.50f, 22f)}, // Nightclub Stool SN
            {4174, new SittingProfile(0.50f, 14f)}, // Director Chair (Red) S
            {4175, new SittingProfile(0.50f, 14f)}, // Director Chair (Blue) S
            {4176, new SittingProfile(0.50f, 14f)}, // Director Chair (Black) S
            {4177, new SittingProfile(0.50f, 14f)}, // Director Chair (Green) S
            {4178, new SittingProfile(0.50f, 14f)}, // Director Chair (White) S
            {4179, new SittingProfile(0.50f, 14f)}, // Director Chair (Purple) S
            {4180, new SittingProfile(0.50f, 14f)}, // Director Chair (Yellow) S
            {4193, new SittingProfile(0.50f, 18f)}, // Dynus Chair S
            {4209, new SittingProfile(0.50f, 7f)}, // Cute Dinosaur Blue Chair S
            {4210, new SittingProfile(0.50f, 7f)}, // Cute Dinosaur Red Chair S
            {4212, new SittingProfile(0.50f, 20f)}, // Cute Dinosaur Comfy Chair S
            {4219, new SittingProfile(0.50f, 11f)}, // Deadwood Chair S
            {4233, new SittingProfile(0.50f, 16f)}, // Alien Chair S
            {4240, new SittingProfile(0.50f, 17f)}, // Garden Festival Arm Chair S
            {4262, new SittingProfile(0.50f, 19f)}, // Pet Festival Chair S
            {4263, new SittingProfile(0.50f, 17f)}, // Pet Festival Armchair S
            {4288, new SittingProfile(0.50f, 22f)}, // Mushroom Festival Rocking Chair S
            {4359, new SittingProfile(0.50f, 18f)}, // Witherball Chair S
            {4380, new SittingProfile(0.50f, 13f)}, // Snaccoon Festival Chair S
            {4403, new SittingProfile(0.50f, 17f)}, // Bakery Seating
            {4412, new SittingProfile(0.50f, 13f)}, // Princely Chair
            {4416, new SittingProfile(0.50f, 18f)}, // Donovan Armchair
            {4445, new SittingProfile(0.50f, 20f)}, // Angelic Stool
            {4452, new SittingProfile(0.50f, 24f)}, // Captain's Chair
            {4454, new SittingProfile(0.50f, 20f)}, // Lazyboy Chair
            {4582, new SittingProfile(0.50f, 10f)}, // Striped Lounge Chair S
            {4589, new SittingProfile(0.50f, 14f)}, // Green Wrought Iron Chair S
            {4590, new SittingProfile(0.50f, 16f)}, // Button Stool S
            {4591, new SittingProfile(0.50f, 15f)}, // Office Chair S
            {4592, new SittingProfile(0.50f, 12f)}, // Teal Inflatable Chair S
            {4593, new SittingProfile(0.50f, 13f)}, // Candy Chair S
            {4617, new SittingProfile(0.50f, 12f)}, // Mini Moon Chair S
            {10181, new SittingProfile(0.50f, 14f)}, // seating_4
            {10182, new SittingProfile(0.50f, 17f)}, // seating_5
            {10183, new SittingProfile(0.50f, 20f)}, // seating_7
            {10184, new SittingProfile(0.50f, 17f)}, // seating_0
            {10185, new SittingProfile(0.50f, 11f)}, // seating_1
            {10250, new SittingProfile(0.50f, 12f)}, // Withergate_Player_Apartment_Chair_4_Directions_0
            {10258, new SittingProfile(0.50f, 12f)}, // rocking_chair_3
            {10265, new SittingProfile(0.50f, 17f)}, // Cafe_interior_assets_22
            {10343, new SittingProfile(0.50f, 19f)}, // tavern_interior_asset_sheet_45
            {10344, new SittingProfile(0.50f, 18f)}, // Tavern_interior_assets_8
            {10345, new SittingProfile(0.50f, 19f)}, // Tavern_interior_assets_9
            {10346, new SittingProfile(0.50f, 19f)}, // Tavern_interior_assets_10
            {10347, new SittingProfile(0.50f, 19f)}, // Tavern_interior_assets_11
            {10348, new SittingProfile(0.50f, 19f)}, // Tavern_interior_assets_12
            {10384, new SittingProfile(0.50f, 19f)}, // black_couch_seat_1
            {10386, new SittingProfile(0.50f, 12f)}, // star_chair_4_directions_0
            {10398, new SittingProfile(0.50f, 18f)}, // Ice Cream Chair_0
            {10404, new SittingProfile(0.50f, 17f)}, // Elven Leaf Chair_2
            {10412, new SittingProfile(0.50f, 14f)}, // orange_furniture_set_0
            {10420, new SittingProfile(0.50f, 20f, 1, 0, "furniture_directional_couch_side_0")},
            {10431, new SittingProfile(0.50f, 19f)}, // withergate_chair_4_directions_0
            {10458, new SittingProfile(0.50f, 20f)}, // Glorite_Player_Furniture_1
            {10547, new SittingProfile(0.50f, 19f)}, // blue_couch_seat_1
            {10822, new SittingProfile(0.50f, 16f)}, // furnitures_8
            {10830, new SittingProfile(0.50f, 16f)}, // beach_dlc_furniture_5
            {13011, new SittingProfile(0.50f, 24f)}, // Myths and Muses Chair_0
            {13032, new SittingProfile(0.50f, 22f)}, // Radiant Royalty Chair_0
            {14038, new SittingProfile(0.50f, 14f)}, // Steampunk Chair_S
            {14046, new SittingProfile(0.50f, 14f)}, // Mage District Chair_S
            {14072, new SittingProfile(0.50f, 22f)}, // Gearwork Glamour Stool
            {14081, new SittingProfile(0.50f, 18f)}, // Garden Party Chair_South_0
            {14095, new SittingProfile(0.50f, 22f)}, // Elyssia's Chair_south
            {14102, new SittingProfile(0.50f, 14f)}, // Thorian's Chair_S
            {21209, new SittingProfile(0.50f, 14f)}, // Tire Chair South
            {21235, new SittingProfile(0.50f, 16f)}, // Nature Chair South
            {21246, new SittingProfile(0.50f, 15f)}, // Spooky Chair_south
            {21255, new SittingProfile(0.50f, 14f)}, // Spirit Petal Chair_south
            {21272, new SittingProfile(0.50f, 12f)}, // Cyberpop Throne
            {21282, new SittingProfile(0.50f, 15f)}, // Cyberpop Student Chair_south
            {21292, new SittingProfile(0.50f, 12f)}, // pop_sensation_star_chair_south
            {21293, new SittingProfile(0.50f, 12f)}, // pop_sensation_cast_chair_south
            {21303, new SittingProfile(0.50f, 19f)}, // starlight_chair_south_0
            {21314, new SittingProfile(0.50f, 12f)}, // toy_bear_chair_0
            {21318, new SittingProfile(0.50f, 15f)}, // toy_block_chair_south
            {21328, new SittingProfile(0.50f, 16f)}, // snow_day_chair_south_0
            {21339, new SittingProfile(0.50f, 12f)}, // tis_the_season_wooden_chair_s
            {21346, new SittingProfile(0.50f, 15f)}, // Deep Sea Clam Chair_south
            {21362, new SittingProfile(0.50f, 17f)}, // Celestial Chair_south
            {21372, new SittingProfile(0.50f, 21f)}, // Bloom and Doom Chair_south_0
            {21376, new SittingProfile(0.50f, 15f)}, // Pet Chair_south
            {21409, new SittingProfile(0.50f, 12f)}, // Green Tea Chair_S
            {21410, new SittingProfile(0.50f, 11f)}, // Red Tea Chair_S
            {21412, new SittingProfile(0.50f, 12f)}, // Yellow Tea Chair_S
            {21432, new SittingProfile(0.50f, 18f)}, // Elegant Emerald Chair_0
            {21446, new SittingProfile(0.50f, 13f)}, // Wildfire Chair_0
            {21447, new SittingProfile(0.50f, 19f)}, // Ember Chair_0
            {21448, new SittingProfile(0.50f, 12f)}, // Coal Chair_0
            {21467, new SittingProfile(0.50f, 25f)}, // Blue Snow Yeti Chair_S
            {21469, new SittingProfile(0.50f, 15f)}, // Blue Snow Yeti Bean Bag Chair_S
            {21473, new SittingProfile(0.50f, 25f)}, // Pink Snow Yeti Chair_s
            {21475, new SittingProfile(0.50f, 15f)}, // Pink Snow Yeti Bean Bag Chair_s
            {21479, new SittingProfile(0.50f, 12f)}, // Blue Snow Yeti Lounge Chair_NS_0
            {21480, new SittingProfile(0.50f, 12f)}, // Pink Snow Yeti Lounge Chair_NS_0
            {21482, new SittingProfile(0.50f, 17f)}, // Anne's Chair_S
            {21494, new SittingProfile(0.50f, 14f)}, // Catherine's Chair_S_0
            {21506, new SittingProfile(0.50f, 19f)}, // Claude's Chair_S
            {21527, new SittingProfile(0.50f, 12f)}, // Donovan's Junk Chair_S
            {21531, new SittingProfile(0.50f, 14f)}, // Iris' Chair_NS_0
            {21541, new SittingProfile(0.50f, 13f)}, // Jun's Rocking Chair_S
            {21560, new SittingProfile(0.50f, 9f)}, // Kai's Chair_s
            {21566, new SittingProfile(0.50f, 14f)}, // Karish's Chair_S
            {21574, new SittingProfile(0.50f, 19f)}, // Kitty's Comfy Chair_NS_0
            {21575, new SittingProfile(0.50f, 12f)}, // Kitty's Chair_S
            {21578, new SittingProfile(0.50f, 17f)}, // Kitty's Napping Chair_S
            {21588, new SittingProfile(0.50f, 17f)}, // Liam's Chair_NS_0
            {21606, new SittingProfile(0.50f, 13f)}, // Lucia's Chair_S
            {21615, new SittingProfile(0.50f, 24f)}, // Lucius' Chair_S
            {21633, new SittingProfile(0.50f, 13f)}, // Lynn's Chair_S
            {21641, new SittingProfile(0.50f, 13f)}, // Miyeon's Chair_S
            {21657, new SittingProfile(0.50f, 22f)}, // Nathaniel's Chair_S
            {21662, new SittingProfile(0.50f, 24f)}, // Shang's Chair_S_0
            {21675, new SittingProfile(0.50f, 24f)}, // Vaan's Chair_S
            {21684, new SittingProfile(0.50f, 15f)}, // Vivi's Chair_S
            {21690, new SittingProfile(0.50f, 22f)}, // Wesley's Chair_0
            {21703, new SittingProfile(0.50f, 12f)}, // Wornhardt's Chair_S
            {21715, new SittingProfile(0.50f, 17f)}, // Xyla's Chair_S
            {21732, new SittingProfile(0.50f, 16f)}, // Zaria's Chair_S
            {21738, new SittingProfile(0.50f, 16f)}, // Cardboard Chair_0
            {21746, new SittingProfile(0.50f, 14f)}, // Phoenixmancer Chair_0
            {21755, new SittingProfile(0.50f, 12f)}, // Darius' Chair_S
            {31213, new SittingProfile(0.50f, 19f)}, // chess_chair_s
            {50004, new SittingProfile(0.50f, 10f)}, // Fancy_Blue_Dining_Chair_4_Directions_0
            {50007, new SittingProfile(0.50f, 23f)}, // Monster Mouth Chair_0
            {50016, new SittingProfile(0.50f, 22f)}, // Pumpkin Chair_0
            {50025, new SittingProfile(0.50f, 11f)}, // Purple Wooden Chair_0
            {50026, new SittingProfile(0.50f, 24f)}, // Witch_cave_trees_1_4
            {50029, new SittingProfile(0.50f, 20f)}, // Xyla_interior_assets_16
            {50064, new SittingProfile(0.50f, 14f)}, // pink_shell_chair_0
            {50076, new SittingProfile(0.50f, 8f)}, // Pillow_blue cropped
            {50130, new SittingProfile(0.50f, 12f)}, // misc_props_13
            {50132, new SittingProfile(0.50f, 12f)}, // basic_wooden_chair_4_directions_0
            {50154, new SittingProfile(0.50f, 19f)}, // green_couch_seat_1
            {50169, new SittingProfile(0.50f, 14f)}, // Arched Wooden Chair_1
            {50170, new SittingProfile(0.50f, 11f)}, // black_leather_chair_1
            {50171, new SittingProfile(0.50f, 10f)}, // Blue Cushion Chair_0
            {50174, new SittingProfile(0.50f, 12f)}, // bunny_chair_series_all_2
            {50200, new SittingProfile(0.50f, 13f)}, // Purple Cushion Chair_0
            {50205, new SittingProfile(0.50f, 10f)}, // Red Cushion Chair_0
            {50292, new SittingProfile(0.50f, 19f)}, // General_store_assets_24
            {50294, new SittingProfile(0.50f, 22f)}, // Grand_Tree_First_Floor_Interior_Assets_11
            {50295, new SittingProfile(0.50f, 17f)}, // Grand_Tree_Interior_Second_Floor_Assets_14
            {50308, new SittingProfile(0.50f, 19f)}, // Snaccoon_Chair_1
            {50405, new SittingProfile(0.50f, 28f)}, // winter_fest_furniture_2
            {50432, new SittingProfile(0.50f, 14f)}, // beach_furniture_set_7
            {50455, new SittingProfile(0.50f, 21f)}, // witch_furniture_set_5
            {50467, new SittingProfile(0.50f, 18f)}, // Birthday_Furniture_Chair_0
            {10364, new SittingProfile(0.50f, 13f)},
            {10366, new SittingProfile(0.50f, 12f)},
            {10367, new SittingProfile(0.50f, 13f)},
        };

        /// <summary>
        /// Profiles for rotated placements, keyed by id * 4 + variation with variation 1, 2 or 3.
        /// For example, id 10420 gives 10420 * 4 + 1 = 41681 through 41683, and id 3791 gives 15165
        /// through 15167. The key type is long so that id * 4 cannot overflow int for large ids.
        /// Rows come in runs of three consecutive keys per id. The variation-1 row passes 1 as the
        /// fourth argument, the variation-2 row passes 0 followed by true and an extra float, and
        /// the variation-3 row passes -1.
        /// </summary>
        private static readonly Dictionary<long, SittingProfile> DirectionalProfiles = new Dictionary<long, SittingProfile>
        {
            {41681L, new SittingProfile(0.65f, 48f, 1, 1, "furniture_directional_couch_side_1")},
            {41682L, new SittingProfile(0.5f, 34f, 1, 0, "furniture_directional_couch_side_2", true, 1.82f)},
            {41683L, new SittingProfile(0.35f, 48f, 1, -1, "furniture_directional_couch_side_3")},
            {15165L, new SittingProfile(0.54545456f, 16f, 1, 1, "Smooth Wooden Chair_E")},
            {15166L, new SittingProfile(0.5f, 18f, 1, 0, "Smooth Wooden Chair_N", true, 1.24f)},
            {15167L, new SittingProfile(0.47826087f, 16f, 1, -1, "Smooth Wooden Chair_W")},
            {15189L, new SittingProfile(0.5f, 17f, 1, 1, "Rough Elven Wood Low Chair_E")},
            {15190L, new SittingProfile(0.5f, 18f, 1, 0, "Rough Elven Wood Low Chair_N", true, 1.5f)},
            {15191L, new SittingProfile(0.5f, 17f, 1, -1, "Rough Elven Wood Low Chair_W")},
            {15213L, new SittingProfile(0.5f, 19f, 1, 1, "Weak Wooden Chair_E")},
            {15214L, new SittingProfile(0.5f, 27f, 1, 0, "Weak Wooden Chair_N", true, 1.5f)},
            {15215L, new SittingProfile(0.5f, 19f, 1, -1, "Weak Wooden Chair_W")},
            {15877L, new SittingProfile(0.5f, 16f, 1, 1, "Archeology Chair_E")},
            {15878L, new SittingProfile(0.5f, 22f, 1, 0, "Archeology Chair_N", true, 1.5f)},
            {15879L, new SittingProfile(0.5f, 16f, 1, -1, "Archeology Chair_W")},
            {15917L, new SittingProfile(0.7291667f, 23f, 1, 1, "Nivara Chair_E")},
            {15918L, new SittingProfile(0.5f, 26f, 1, 0, "Nivara Chair_N", true, 1.37f)},
            {15919L, new SittingProfile(0.27083334f, 23f, 1, -1, "Nivara Chair_W")},
            {15949L, new SittingProfile(0.5f, 21f, 1, 1, "Contemporary Chair_E")},
            {15950L, new SittingProfile(0.5f, 24f, 1, 0, "Contemporary Chair_N", true, 2.04f)},
            {15951L, new SittingProfile(0.5f, 21f, 1, -1, "Contemporary Chair_W")},
            {15985L, new SittingProfile(0.5f, 14f, 1, 1, "Elven Wood Chair_E")},
            {15986L, new SittingProfile(0.5f, 21f, 1, 0, "Elven Wood Chair_N", true, 1.31f)},
            {15987L, new SittingProfile(0.5f, 14f, 1, -1, "Elven Wood Chair_W")},
            {16101L, new SittingProfile(0.5f, 25f, 1, 1, "Dragon Claw Chair_E")},
            {16102L, new SittingProfile(0.5f, 27f, 1, 0, "Dragon Claw Chair_N", true, 1.95f)},
            {16103L, new SittingProfile(0.5f, 25f, 1, -1, "Dragon Claw Chair_W")},
            {16189L, new SittingProfile(0.5714286f, 25f, 1, 1, "Deep Sea Shell Chair_E")},
            {16190L, new SittingProfile(0.5f, 27f, 1, 0, "Deep Sea Shell Chair_N", true, 1.5f)},
            {16191L, new SittingProfile(0.42857143f, 25f, 1, -1, "Deep Sea Shell Chair_W")},
            {16213L, new SittingProfile(0.4848485f, 25f, 1, 1, "Desert Royalty Chair_E")},
            {16214L, new SittingProfile(0.5f, 29f, 1, 0, "Desert Royalty Chair_N", true, 1.85f)},
            {16215L, new SittingProfile(0.5151515f, 25f, 1, -1, "Desert Royalty Chair_W")},
            {16257L, new SittingProfile(0.6333333f, 18f, 1, 1, "Spring Chair_E")},
            {16258L, new SittingProfile(0.5f, 21f, 1, 0, "Spring Chair_N", true, 1.4f)},
            {16259L, new SittingProfile(0.36666667f, 18f, 1, -1, "Spring Chair_W")},
            {16289L, new SittingProfile(0.5625f, 17f, 1, 1, "Summer Chair_E")},
            {16290L, new SittingProfile(0.5f, 20f, 1, 0, "Summer Chair_N", true, 1.5f)},
            {16291L, new SittingProfile(0.4375f, 17f, 1, -1, "Summer Chair_W")},
            {16317L, new SittingProfile(0.47368422f, 15f, 1, 1, "Fall Chair_E")},
            {16318L, new SittingProfile(0.5f, 24f, 1, 0, "Fall Chair_N", true, 1.5f)},
            {16319L, new SittingProfile(0.5263158f, 15f, 1, -1, "Fall Chair_W")},
            {16349L, new SittingProfile(0.52380955f, 16f, 1, 1, "Winter Chair_E")},
            {16350L, new SittingProfile(0.5f, 22f, 1, 0, "Winter Chair_N", true, 1.5f)},
            {16351L, new SittingProfile(0.47619048f, 16f, 1, -1, "Winter Chair_W")},
            {16449L, new SittingProfile(0.5882353f, 15f, 1, 1, "Sporty Chair_E")},
            {16450L, new SittingProfile(0.5f, 17f, 1, 0, "Sporty Chair_N", true, 1.5f)},
            {16451L, new SittingProfile(0.4117647f, 15f, 1, -1, "Sporty Chair_W")},
            {16485L, new SittingProfile(0.5952381f, 24f, 1, 1, "Calico Cat Chair_E")},
            {16486L, new SittingProfile(0.5f, 24f, 1, 0, "Calico Cat Chair_N", true, 2.08f)},
            {16487L, new SittingProfile(0.4047619f, 24f, 1, -1, "Calico Cat Chair_W")},
            {16569L, new SittingProfile(0.6060606f, 23f, 1, 1, "Elios Chair_E")},
            {16570L, new SittingProfile(0.5f, 26f, 1, 0, "Elios Chair_N", true, 1.5f)},
            {16571L, new SittingProfile(0.3939394f, 23f, 1, -1, "Elios Chair_W")},
            {16629L, new SittingProfile(0.56f, 18f, 1, 1, "Pirate Life Chair_E")},
            {16630L, new SittingProfile(0.5f, 21f, 1, 0, "Pirate Life Chair_N", true, 1.5f)},
            {16631L, new SittingProfile(0.44f, 18f, 1, -1, "Pirate Life Chair_W")},
            {16673L, new SittingProfile(0.5f, 22f, 1, 1, "Nightclub Stool_EW")},
            {16674L, new SittingProfile(0.5f, 22f, 1, 0, "Nightclub Stool_SN", true, 1.13f)},
            {16675L, new SittingProfile(0.5f, 22f, 1, -1, "Nightclub Stool_EW")},
            {16697L, new SittingProfile(0.5f, 19f, 1, 1, "Director Chair (Red)_E")},
            {16698L, new SittingProfile(0.5f, 21f, 1, 0, "Director Chair (Red)_N", true, 1.5f)},
            {16699L, new SittingProfile(0.5f, 19f, 1, -1, "Director Chair (Red)_W")},
            {16701L, new SittingProfile(0.5f, 19f, 1, 1, "Director Chair (Blue)_E")},
            {16702L, new SittingProfile(0.5f, 21f, 1, 0, "Director Chair (Blue)_N", true, 1.5f)},
            {16703L, new SittingProfile(0.5f, 19f, 1, -1, "Director Chair (Blue)_W")},
            {16705L, new SittingProfile(0.5f, 19f, 1, 1, "Director Chair (Black)_E")},
            {16706L, new SittingProfile(0.5f, 21f, 1, 0, "Director Chair (Black)_N", true, 1.5f)},
            {16707L, new SittingProfile(0.5f, 19f, 1, -1, "Director Chair (Black)_W")},
            {16709L, new SittingProfile(0.5f, 19f, 1, 1, "Director Chair (Green)_E")},
            {16710L, new SittingProfile(0.5f, 21f, 1, 0, "Director Chair (Green)_N", true, 1.5f)},
            {16711L, new SittingProfile(0.5f, 19f, 1, -1, "Director Chair (Green)_W")},
            {16713L, new SittingProfile(0.5f, 19f, 1, 1, "Director Chair (White)_E")},
            {16714L, new SittingProfile(0.5f, 21f, 1, 0, "Director Chair (White)_N", true, 1.5f)},
            {16715L, new SittingProfile(0.5f, 19f, 1, -1, "Director Chair (White)_W")},
            {16717L, new SittingProfile(0.5f, 19f, 1, 1, "Director Chair (Purple)_E")},
            {16718L, new SittingProfile(0.5f, 21f, 1, 0, "Director Chair (Purple)_N", true, 1.5f)},
            {16719L, new SittingProfile(0.5f, 19f, 1, -1, "Director Chair (Purple)_W")},
            {16721L, new SittingProfile(0.5f, 19f, 1, 1, "Director Chair (Yellow)_E")},
            {16722L, new SittingProfile(0.5f, 21f, 1, 0, "Director Chair (Yellow)_N", true, 1.5f)},
            {16723L, new SittingProfile(0.5f, 19f, 1, -1, "Director Chair (Yellow)_W")},
            {16773L, new SittingProfile(0.46153846f, 22f, 1, 1, "Dynus Chair_E")},
            {16774L, new SittingProfile(0.5f, 23f, 1, 0, "Dynus Chair_N", true, 1.75f)},
            {16775L, new SittingProfile(0.5185185f, 22f, 1, -1, "Dynus Chair_W")},
            {16837L, new SittingProfile(0.5f, 9f, 1, 1, "Cute Dinosaur Blue Chair_E")},
            {16838L, new SittingProfile(0.5f, 9f, 1, 0, "Cute Dinosaur Blue Chair_N", true, 0.89f)},
            {16839L, new SittingProfile(0.5f, 9f, 1, -1, "Cute Dinosaur Blue Chair_W")},
            {16841L, new SittingProfile(0.5f, 9f, 1, 1, "Cute Dinosaur Red Chair_E")},
            {16842L, new SittingProfile(0.5f, 9f, 1, 0, "Cute Dinosaur Red Chair_N", true, 0.89f)},
            {16843L, new SittingProfile(0.5f, 9f, 1, -1, "Cute Dinosaur Red Chair_W")},
            {16849L, new SittingProfile(0.5925926f, 23f, 1, 1, "Cute Dinosaur Comfy Chair_E")},
            {16850L, new SittingProfile(0.5f, 24f, 1, 0, "Cute Dinosaur Comfy Chair_N", true, 1.82f)},
            {16851L, new SittingProfile(0.4074074f, 23f, 1, -1, "Cute Dinosaur Comfy Chair_W")},
            {16877L, new SittingProfile(0.5f, 13f, 1, 1, "Deadwood Chair_E")},
            {16878L, new SittingProfile(0.5f, 20f, 1, 0, "Deadwood Chair_N", true, 1.11f)},
            {16879L, new SittingProfile(0.5f, 13f, 1, -1, "Deadwood Chair_W")},
            {16933L, new SittingProfile(0.58064514f, 20f, 1, 1, "Alien Chair_E")},
            {16934L, new SittingProfile(0.5f, 23f, 1, 0, "Alien Chair_N", true, 1.5f)},
            {16935L, new SittingProfile(0.41935483f, 20f, 1, -1, "Alien Chair_W")},
            {16961L, new SittingProfile(0.5f, 22f, 1, 1, "Garden Festival Arm Chair_E")},
            {16962L, new SittingProfile(0.5f, 21f, 1, 0, "Garden Festival Arm Chair_N", true, 1.89f)},
            {16963L, new SittingProfile(0.5f, 22f, 1, -1, "Garden Festival Arm Chair_W")},
            {17049L, new SittingProfile(0.5f, 25f, 1, 1, "Pet Festival Chair_E")},
            {17050L, new SittingProfile(0.5f, 25f, 1, 0, "Pet Festival Chair_N", true, 1.89f)},
            {17051L, new SittingProfile(0.5f, 25f, 1, -1, "Pet Festival Chair_W")},
            {17053L, new SittingProfile(0.5f, 22f, 1, 1, "Pet Festival Armchair_E")},
            {17054L, new SittingProfile(0.5f, 21f, 1, 0, "Pet Festival Armchair_N", true, 1.89f)},
            {17055L, new SittingProfile(0.5f, 22f, 1, -1, "Pet Festival Armchair_W")},
            {17153L, new SittingProfile(0.5714286f, 25f, 1, 1, "Mushroom Festival Rocking Chair_E")},
            {17154L, new SittingProfile(0.5f, 28f, 1, 0, "Mushroom Festival Rocking Chair_N", true, 1.67f)},
            {17155L, new SittingProfile(0.42857143f, 25f, 1, -1, "Mushroom Festival Rocking Chair_W")},
            {17437L, new SittingProfile(0.6f, 23f, 1, 1, "Witherball Chair_E")},
            {17438L, new SittingProfile(0.5f, 24f, 1, 0, "Witherball Chair_N", true, 2.14f)},
            {17439L, new SittingProfile(0.4f, 23f, 1, -1, "Witherball Chair_W")},
            {17521L, new SittingProfile(0.54545456f, 16f, 1, 1, "Snaccoon Festival Chair_E")},
            {17522L, new SittingProfile(0.5f, 19f, 1, 0, "Snaccoon Festival Chair_N", true, 1.18f)},
            {17523L, new SittingProfile(0.45454547f, 16f, 1, -1, "Snaccoon Festival Chair_W")},
            {18329L, new SittingProfile(0.54545456f, 13f, 1, 1, "Striped Lounge Chair_E")},
            {18330L, new SittingProfile(0.5f, 16f, 1, 0, "Striped Lounge Chair_N", true, 1.5f)},
            {18331L, new SittingProfile(0.45454547f, 13f, 1, -1, "Striped Lounge Chair_W")},
            {18357L, new SittingProfile(0.4347826f, 16f, 1, 1, "Green Wrought Iron Chair_E")},
            {18358L, new SittingProfile(0.5f, 14f, 1, 0, "Green Wrought Iron Chair_N", true, 1.5f)},
            {18359L, new SittingProfile(0.5652174f, 16f, 1, -1, "Green Wrought Iron Chair_W")},
            {18361L, new SittingProfile(0.5f, 16f, 1, 1, "Button Stool_E")},
            {18362L, new SittingProfile(0.5f, 16f, 1, 0, "Button Stool_N", true, 1.12f)},
            {18363L, new SittingProfile(0.5f, 16f, 1, -1, "Button Stool_W")},
            {18365L, new SittingProfile(0.5185185f, 17f, 1, 1, "Office Chair_E")},
            {18366L, new SittingProfile(0.5f, 21f, 1, 0, "Office Chair_N", true, 1.5f)},
            {18367L, new SittingProfile(0.4814815f, 17f, 1, -1, "Office Chair_W")},
            {18369L, new SittingProfile(0.56f, 16f, 1, 1, "Teal Inflatable Chair_E")},
            {18370L, new SittingProfile(0.5f, 16f, 1, 0, "Teal Inflatable Chair_N", true, 1.5f)},
            {18371L, new SittingProfile(0.44f, 16f, 1, -1, "Teal Inflatable Chair_W")},
            {18373L, new SittingProfile(0.53846157f, 15f, 1, 1, "Candy Chair_E")},
            {18374L, new SittingProfile(0.5f, 17f, 1, 0, "Candy Chair_N", true, 1.5f)},
            {18375L, new SittingProfile(0.46153846f, 15f, 1, -1, "Candy Chair_W")},
            {18469L, new SittingProfile(0.62068963f, 17f, 1, 1, "Mini Moon Chair_E")},
            {18470L, new SittingProfile(0.5f, 18f, 1, 0, "Mini Moon Chair_N", true, 1.64f)},
            {18471L, new SittingProfile(0.36666667f, 17f, 1, -1, "Mini Moon Chair_W")},
            {41001L, new SittingProfile(0.5f, 14f, 1, 1, "Withergate_Player_Apartment_Chair_4_Directions_3")},
            {41002L, new SittingProfile(0.5f, 20f, 1, 0, "Withergate_Player_Apartment_Chair_4_Directions_2", true, 1.18f)},
            {41003L, new SittingProfile(0.5f, 14f, 1, -1, "Withergate_Player_Apartment_Chair_4_Directions_1")},
            {41033L, new SittingProfile(0.5f, 17f, 1, 1, "rocking_chair_0")},
            {41034L, new SittingProfile(0.5f, 20f, 1, 0, "rocking_chair_2", true, 1.32f)},
            {41035L, new SittingProfile(0.5f, 17f, 1, -1, "rocking_chair_1")},
            {41537L, new SittingProfile(0.475f, 23f, 1, 1, "black_couch_seat_2")},
            {41538L, new SittingProfile(0.5f, 27f, 1, 0, "black_couch_seat_0", true, 1.88f)},
            {41539L, new SittingProfile(0.525f, 23f, 1, -1, "black_couch_seat_3")},
            {41545L, new SittingProfile(0.47058824f, 15f, 1, 1, "star_chair_4_directions_1")},
            {41546L, new SittingProfile(0.5f, 23f, 1, 0, "star_chair_4_directions_3", true, 1.01f)},
            {41547L, new SittingProfile(0.47058824f, 15f, 1, -1, "star_chair_4_directions_2")},
            {41593L, new SittingProfile(0.6060606f, 20f, 1, 1, "Ice Cream Chair_1")},
            {41594L, new SittingProfile(0.5f, 24f, 1, 0, "Ice Cream Chair_2", true, 1.38f)},
            {41595L, new SittingProfile(0.3939394f, 20f, 1, -1, "Ice Cream Chair_3")},
            {41617L, new SittingProfile(0.5833333f, 18f, 1, 1, "Elven Leaf Chair_0")},
            {41618L, new SittingProfile(0.5f, 21f, 1, 0, "Elven Leaf Chair_3", true, 0.83f)},
            {41619L, new SittingProfile(0.41666666f, 18f, 1, -1, "Elven Leaf Chair_1")},
            {41649L, new SittingProfile(0.5f, 16f, 1, 1, "orange_furniture_set_1")},
            {41650L, new SittingProfile(0.5f, 22f, 1, 0, "orange_furniture_set_2", true, 0.9f)},
            {41651L, new SittingProfile(0.5f, 16f, 1, -1, "orange_furniture_set_3")},
            {41725L, new SittingProfile(0.5f, 22f, 1, 1, "withergate_chair_4_directions_3")},
            {41726L, new SittingProfile(0.5f, 29f, 1, 0, "withergate_chair_4_directions_2", true, 1.41f)},
            {41727L, new SittingProfile(0.5f, 22f, 1, -1, "withergate_chair_4_directions_1")},
            {42189L, new SittingProfile(0.475f, 23f, 1, 1, "blue_couch_seat_2")},
            {42190L, new SittingProfile(0.5f, 24f, 1, 0, "blue_couch_seat_0", true, 1.67f)},
            {42191L, new SittingProfile(0.525f, 23f, 1, -1, "blue_couch_seat_3")},
            {43289L, new SittingProfile(0.51724136f, 20f, 1, 1, "furnitures_10")},
            {43290L, new SittingProfile(0.5f, 22f, 1, 0, "furnitures_9", true, 0.25f)},
            {43291L, new SittingProfile(0.4827586f, 20f, 1, -1, "furnitures_11")},
            {43321L, new SittingProfile(0.48f, 19f, 1, 1, "beach_dlc_furniture_2")},
            {43322L, new SittingProfile(0.5f, 22f, 1, 0, "beach_dlc_furniture_6", true, 0.25f)},
            {43323L, new SittingProfile(0.52f, 19f, 1, -1, "beach_dlc_furniture_3")},
            {52045L, new SittingProfile(0.63414633f, 27f, 1, 1, "Myths and Muses Chair_4")},
            {52046L, new SittingProfile(0.5f, 31f, 1, 0, "Myths and Muses Chair_8", true, 2.22f)},
            {52047L, new SittingProfile(0.36585367f, 27f, 1, -1, "Myths and Muses Chair_12")},
            {52129L, new SittingProfile(0.45333332f, 28f, 1, 1, "Radiant Royalty Chair_16")},
            {52130L, new SittingProfile(0.5f, 30f, 1, 0, "Radiant Royalty Chair_32", true, 2.22f)},
            {52131L, new SittingProfile(0.53333336f, 28f, 1, -1, "Radiant Royalty Chair_48")},
            {56153L, new SittingProfile(0.53571427f, 18f, 1, 1, "Steampunk Chair_E")},
            {56154L, new SittingProfile(0.5f, 26f, 1, 0, "Steampunk Chair_N", true, 1.46f)},
            {56155L, new SittingProfile(0.4642857f, 18f, 1, -1, "Steampunk Chair_W")},
            {56185L, new SittingProfile(0.5185185f, 17f, 1, 1, "Mage District Chair_E")},
            {56186L, new SittingProfile(0.5f, 24f, 1, 0, "Mage District Chair_N", true, 1.23f)},
            {56187L, new SittingProfile(0.5185185f, 17f, 1, -1, "Mage District Chair_W")},
            {56325L, new SittingProfile(0.60655737f, 22f, 1, 1, "Garden Party Chair_East_0")},
            {56326L, new SittingProfile(0.5f, 24f, 1, 0, "Garden Party Chair_North_0", true, 3.27f)},
            {56327L, new SittingProfile(0.39344263f, 22f, 1, -1, "Garden Party Chair_West_0")},
            {56381L, new SittingProfile(0.46153846f, 25f, 1, 1, "Elyssia's Chair_east")},
            {56382L, new SittingProfile(0.5f, 28f, 1, 0, "Elyssia's Chair_north", true, 2f)},
            {56383L, new SittingProfile(0.53846157f, 25f, 1, -1, "Elyssia's Chair_west")},
            {56409L, new SittingProfile(0.5f, 17f, 1, 1, "Thorian's Chair_E")},
            {56410L, new SittingProfile(0.5f, 24f, 1, 0, "Thorian's Chair_N", true, 1.47f)},
            {56411L, new SittingProfile(0.5f, 17f, 1, -1, "Thorian's Chair_W")},
            {84837L, new SittingProfile(0.5f, 17f, 1, 1, "Tire Chair East")},
            {84838L, new SittingProfile(0.5f, 18f, 1, 0, "Tire Chair North", true, 1.66f)},
            {84839L, new SittingProfile(0.5f, 17f, 1, -1, "Tire Chair West")},
            {84941L, new SittingProfile(0.6f, 18f, 1, 1, "Nature Chair East")},
            {84942L, new SittingProfile(0.5f, 21f, 1, 0, "Nature Chair North", true, 1.66f)},
            {84943L, new SittingProfile(0.3902439f, 18f, 1, -1, "Nature Chair West")},
            {84985L, new SittingProfile(0.52f, 19f, 1, 1, "Spooky Chair_east")},
            {84986L, new SittingProfile(0.5f, 29f, 1, 0, "Spooky Chair_north", true, 1.54f)},
            {84987L, new SittingProfile(0.48f, 19f, 1, -1, "Spooky Chair_west")},
            {85021L, new SittingProfile(0.61290324f, 17f, 1, 1, "Spirit Petal Chair_east")},
            {85022L, new SittingProfile(0.5f, 18f, 1, 0, "Spirit Petal Chair_north", true, 1.54f)},
            {85023L, new SittingProfile(0.38709676f, 17f, 1, -1, "Spirit Petal Chair_west")},
            {85129L, new SittingProfile(0.47619048f, 17f, 1, 1, "Cyberpop Student Chair_east")},
            {85130L, new SittingProfile(0.5f, 23f, 1, 0, "Cyberpop Student Chair_north", true, 1.54f)},
            {85131L, new SittingProfile(0.52380955f, 17f, 1, -1, "Cyberpop Student Chair_west")},
            {85169L, new SittingProfile(0.5263158f, 21f, 1, 1, "pop_sensation_star_chair_east")},
            {85170L, new SittingProfile(0.5f, 21f, 1, 0, "pop_sensation_star_chair_north", true, 1.54f)},
            {85171L, new SittingProfile(0.5263158f, 21f, 1, -1, "pop_sensation_star_chair_west")},
            {85173L, new SittingProfile(0.5263158f, 21f, 1, 1, "pop_sensation_cast_chair_east")},
            {85174L, new SittingProfile(0.5f, 21f, 1, 0, "pop_sensation_cast_chair_north", true, 1.54f)},
            {85175L, new SittingProfile(0.5263158f, 21f, 1, -1, "pop_sensation_cast_chair_west")},
            {85213L, new SittingProfile(0.47058824f, 24f, 1, 1, "starlight_chair_east_0")},
            {85214L, new SittingProfile(0.5f, 25f, 1, 0, "starlight_chair_north_0", true, 1.87f)},
            {85215L, new SittingProfile(0.5294118f, 24f, 1, -1, "starlight_chair_west")},
            {85257L, new SittingProfile(0.6315789f, 15f, 1, 1, "toy_bear_chair_1")},
            {85258L, new SittingProfile(0.5f, 17f, 1, 0, "toy_bear_chair_2", true, 1.55f)},
            {85259L, new SittingProfile(0.36842105f, 15f, 1, -1, "toy_bear_chair_3")},
            {85273L, new SittingProfile(0.4848485f, 19f, 1, 1, "toy_block_chair_east")},
            {85274L, new SittingProfile(0.5f, 20f, 1, 0, "toy_block_chair_north", true, 1.55f)},
            {85275L, new SittingProfile(0.4848485f, 19f, 1, -1, "toy_block_chair_west")},
            {85313L, new SittingProfile(0.6f, 19f, 1, 1, "snow_day_chair_east_0")},
            {85314L, new SittingProfile(0.5f, 23f, 1, 0, "snow_day_chair_north_0", true, 1.55f)},
            {85315L, new SittingProfile(0.4f, 19f, 1, -1, "snow_day_chair_west_0")},
            {85357L, new SittingProfile(0.5f, 15f, 1, 1, "tis_the_season_wooden_chair_e")},
            {85358L, new SittingProfile(0.5f, 17f, 1, 0, "tis_the_season_wooden_chair_n", true, 1.39f)},
            {85359L, new SittingProfile(0.5f, 15f, 1, -1, "tis_the_season_wooden_chair_w")},
            {85385L, new SittingProfile(0.57575756f, 20f, 1, 1, "Deep Sea Clam Chair_east")},
            {85386L, new SittingProfile(0.5f, 19f, 1, 0, "Deep Sea Clam Chair_north", true, 1.66f)},
            {85387L, new SittingProfile(0.42424244f, 20f, 1, -1, "Deep Sea Clam Chair_west")},
            {85449L, new SittingProfile(0.5897436f, 23f, 1, 1, "Celestial Chair_east")},
            {85450L, new SittingProfile(0.5f, 23f, 1, 0, "Celestial Chair_north", true, 1.66f)},
            {85451L, new SittingProfile(0.41025642f, 23f, 1, -1, "Celestial Chair_west")},
            {85489L, new SittingProfile(0.6904762f, 20f, 1, 1, "Bloom and Doom Chair_east_0")},
            {85490L, new SittingProfile(0.5f, 25f, 1, 0, "Bloom and Doom Chair_north_0", true, 1.66f)},
            {85491L, new SittingProfile(0.30952382f, 20f, 1, -1, "Bloom and Doom Chair_west_0")},
            {85505L, new SittingProfile(0.5555556f, 18f, 1, 1, "Pet Chair_east")},
            {85506L, new SittingProfile(0.5f, 17f, 1, 0, "Pet Chair_north", true, 1.66f)},
            {85507L, new SittingProfile(0.45714286f, 18f, 1, -1, "Pet Chair_west")},
            {85637L, new SittingProfile(0.5f, 16f, 1, 1, "Green Tea Chair_E")},
            {85638L, new SittingProfile(0.5f, 20f, 1, 0, "Green Tea Chair_N", true, 1.91f)},
            {85639L, new SittingProfile(0.5f, 16f, 1, -1, "Green Tea Chair_W")},
            {85641L, new SittingProfile(0.5f, 16f, 1, 1, "Red Tea Chair_E")},
            {85642L, new SittingProfile(0.5f, 20f, 1, 0, "Red Tea Chair_N", true, 1.91f)},
            {85643L, new SittingProfile(0.5f, 16f, 1, -1, "Red Tea Chair_W")},
            {85649L, new SittingProfile(0.47368422f, 16f, 1, 1, "Yellow Tea Chair_E")},
            {85650L, new SittingProfile(0.5f, 16f, 1, 0, "Yellow Tea Chair_N", true, 1.91f)},
            {85651L, new SittingProfile(0.5263158f, 16f, 1, -1, "Yellow Tea Chair_W")},
            {85729L, new SittingProfile(0.47826087f, 22f, 1, 1, "Elegant Emerald Chair_10")},
            {85730L, new SittingProfile(0.5f, 24f, 1, 0, "Elegant Emerald Chair_20", true, 2.82f)},
            {85731L, new SittingProfile(0.5217391f, 22f, 1, -1, "Elegant Emerald Chair_30")},
            {85785L, new SittingProfile(0.625f, 18f, 1, 1, "Wildfire Chair_6")},
            {85786L, new SittingProfile(0.5f, 21f, 1, 0, "Wildfire Chair_12", true, 1.75f)},
            {85787L, new SittingProfile(0.375f, 18f, 1, -1, "Wildfire Chair_18")},
            {85789L, new SittingProfile(0.6097561f, 20f, 1, 1, "Ember Chair_6")},
            {85790L, new SittingProfile(0.5f, 23f, 1, 0, "Ember Chair_12", true, 1.66f)},
            {85791L, new SittingProfile(0.3902439f, 20f, 1, -1, "Ember Chair_18")},
            {85793L, new SittingProfile(0.625f, 13f, 1, 1, "Coal Chair_6")},
            {85794L, new SittingProfile(0.5f, 17f, 1, 0, "Coal Chair_12", true, 1.66f)},
            {85795L, new SittingProfile(0.375f, 13f, 1, -1, "Coal Chair_18")},
            {85869L, new SittingProfile(0.4827586f, 27f, 1, 1, "Blue Snow Yeti Chair_E")},
            {85870L, new SittingProfile(0.5f, 27f, 1, 0, "Blue Snow Yeti Chair_N", true, 0.99f)},
            {85871L, new SittingProfile(0.4827586f, 27f, 1, -1, "Blue Snow Yeti Chair_W")},
            {85877L, new SittingProfile(0.4827586f, 16f, 1, 1, "Blue Snow Yeti Bean Bag Chair_E")},
            {85878L, new SittingProfile(0.5f, 16f, 1, 0, "Blue Snow Yeti Bean Bag Chair_N", true, 0.99f)},
            {85879L, new SittingProfile(0.4827586f, 16f, 1, -1, "Blue Snow Yeti Bean Bag Chair_W")},
            {85893L, new SittingProfile(0.4827586f, 27f, 1, 1, "Pink Snow Yeti Chair_e")},
            {85894L, new SittingProfile(0.5f, 27f, 1, 0, "Pink Snow Yeti Chair_n", true, 0.99f)},
            {85895L, new SittingProfile(0.4827586f, 27f, 1, -1, "Pink Snow Yeti Chair_w")},
            {85901L, new SittingProfile(0.4827586f, 16f, 1, 1, "Pink Snow Yeti Bean Bag Chair_e")},
            {85902L, new SittingProfile(0.5f, 16f, 1, 0, "Pink Snow Yeti Bean Bag Chair_n", true, 0.99f)},
            {85903L, new SittingProfile(0.4827586f, 16f, 1, -1, "Pink Snow Yeti Bean Bag Chair_w")},
            {85917L, new SittingProfile(0.54347825f, 21f, 1, 1, "Blue Snow Yeti Lounge Chair_EW_0")},
            {85918L, new SittingProfile(0.5f, 18f, 1, 0, "Blue Snow Yeti Lounge Chair_NS_8", true, 1.75f)},
            {85919L, new SittingProfile(0.45652175f, 21f, 1, -1, "Blue Snow Yeti Lounge Chair_EW_8")},
            {85921L, new SittingProfile(0.5555556f, 21f, 1, 1, "Pink Snow Yeti Lounge Chair_EW_0")},
            {85922L, new SittingProfile(0.5f, 18f, 1, 0, "Pink Snow Yeti Lounge Chair_NS_8", true, 1.75f)},
            {85923L, new SittingProfile(0.44444445f, 21f, 1, -1, "Pink Snow Yeti Lounge Chair_EW_8")},
            {85929L, new SittingProfile(0.4827586f, 22f, 1, 1, "Anne's Chair_E")},
            {85930L, new SittingProfile(0.5f, 23f, 1, 0, "Anne's Chair_N", true, 1.75f)},
            {85931L, new SittingProfile(0.51724136f, 22f, 1, -1, "Anne's Chair_W")},
            {85977L, new SittingProfile(0.6666667f, 19f, 1, 1, "Catherine's Chair_E_0")},
            {85978L, new SittingProfile(0.5f, 20f, 1, 0, "Catherine's Chair_N_0", true, 2.82f)},
            {85979L, new SittingProfile(0.33333334f, 19f, 1, -1, "Catherine's Chair_W_0")},
            {86025L, new SittingProfile(0.47619048f, 23f, 1, 1, "Claude's Chair_E")},
            {86026L, new SittingProfile(0.5f, 23f, 1, 0, "Claude's Chair_N", true, 1.55f)},
            {86027L, new SittingProfile(0.52380955f, 23f, 1, -1, "Claude's Chair_W")},
            {86109L, new SittingProfile(0.5f, 14f, 1, 1, "Donovan's Junk Chair_E")},
            {86110L, new SittingProfile(0.5f, 16f, 1, 0, "Donovan's Junk Chair_N", true, 1.01f)},
            {86111L, new SittingProfile(0.5f, 14f, 1, -1, "Donovan's Junk Chair_W")},
            {86125L, new SittingProfile(0.6486486f, 17f, 1, 1, "Iris' Chair_EW_0")},
            {86126L, new SittingProfile(0.5f, 20f, 1, 0, "Iris' Chair_NS_7", true, 2.82f)},
            {86127L, new SittingProfile(0.35135135f, 17f, 1, -1, "Iris' Chair_EW_7")},
            {86165L, new SittingProfile(0.5f, 16f, 1, 1, "Jun's Rocking Chair_E")},
            {86166L, new SittingProfile(0.5f, 20f, 1, 0, "Jun's Rocking Chair_N", true, 1.09f)},
            {86167L, new SittingProfile(0.5f, 16f, 1, -1, "Jun's Rocking Chair_W")},
            {86241L, new SittingProfile(0.5555556f, 11f, 1, 1, "Kai's Chair_E")},
            {86242L, new SittingProfile(0.5f, 15f, 1, 0, "Kai's Chair_N", true, 1.06f)},
            {86243L, new SittingProfile(0.44444445f, 11f, 1, -1, "Kai's Chair_W")},
            {86265L, new SittingProfile(0.6363636f, 16f, 1, 1, "Karish's Chair_E")},
            {86266L, new SittingProfile(0.5f, 20f, 1, 0, "Karish's Chair_N", true, 1.36f)},
            {86267L, new SittingProfile(0.36363637f, 16f, 1, -1, "Karish's Chair_W")},
            {86297L, new SittingProfile(0.5416667f, 21f, 1, 1, "Kitty's Comfy Chair_EW_6")},
            {86298L, new SittingProfile(0.5f, 24f, 1, 0, "Kitty's Comfy Chair_NS_6", true, 1.92f)},
            {86299L, new SittingProfile(0.45833334f, 21f, 1, -1, "Kitty's Comfy Chair_EW_0")},
            {86301L, new SittingProfile(0.47368422f, 15f, 1, 1, "Kitty's Chair_E")},
            {86302L, new SittingProfile(0.5f, 16f, 1, 0, "Kitty's Chair_N", true, 1.06f)},
            {86303L, new SittingProfile(0.5f, 13f, 1, -1, "Kitty's Chair_W")},
            {86313L, new SittingProfile(0.5263158f, 20f, 1, 1, "Kitty's Napping Chair_E")},
            {86314L, new SittingProfile(0.5f, 21f, 1, 0, "Kitty's Napping Chair_N", true, 2.05f)},
            {86315L, new SittingProfile(0.47368422f, 20f, 1, -1, "Kitty's Napping Chair_W")},
            {86353L, new SittingProfile(0.5f, 28f, 1, 1, "Liam's Chair_E")},
            {86354L, new SittingProfile(0.5f, 23f, 1, 0, "Liam's Chair_NS_10", true, 2.82f)},
            {86355L, new SittingProfile(0.5f, 28f, 1, -1, "Liam's Chair_W_0")},
            {86425L, new SittingProfile(0.52f, 16f, 1, 1, "Lucia's Chair_E")},
            {86426L, new SittingProfile(0.5f, 20f, 1, 0, "Lucia's Chair_N", true, 1.5f)},
            {86427L, new SittingProfile(0.48f, 16f, 1, -1, "Lucia's Chair_W")},
            {86461L, new SittingProfile(0.4827586f, 26f, 1, 1, "Lucius' Chair_E")},
            {86462L, new SittingProfile(0.5f, 30f, 1, 0, "Lucius' Chair_N", true, 1.84f)},
            {86463L, new SittingProfile(0.51724136f, 26f, 1, -1, "Lucius' Chair_W")},
            {86533L, new SittingProfile(0.5652174f, 16f, 1, 1, "Lynn's Chair_E")},
            {86534L, new SittingProfile(0.5f, 20f, 1, 0, "Lynn's Chair_N", true, 1.5f)},
            {86535L, new SittingProfile(0.4347826f, 16f, 1, -1, "Lynn's Chair_W")},
            {86565L, new SittingProfile(0.5833333f, 16f, 1, 1, "Miyeon's Chair_E")},
            {86566L, new SittingProfile(0.5f, 20f, 1, 0, "Miyeon's Chair_N", true, 1.5f)},
            {86567L, new SittingProfile(0.41666666f, 16f, 1, -1, "Miyeon's Chair_W")},
            {86629L, new SittingProfile(0.5185185f, 23f, 1, 1, "Nathaniel's Chair_E")},
            {86630L, new SittingProfile(0.5f, 28f, 1, 0, "Nathaniel's Chair_N", true, 1.5f)},
            {86631L, new SittingProfile(0.4814815f, 23f, 1, -1, "Nathaniel's Chair_W")},
            {86649L, new SittingProfile(0.52f, 28f, 1, 1, "Shang's Chair_E_0")},
            {86650L, new SittingProfile(0.5f, 30f, 1, 0, "Shang's Chair_N_0", true, 3.34f)},
            {86651L, new SittingProfile(0.48f, 28f, 1, -1, "Shang's Chair_W_0")},
            {86701L, new SittingProfile(0.62222224f, 28f, 1, 1, "Vaan's Chair_E")},
            {86702L, new SittingProfile(0.5f, 30f, 1, 0, "Vaan's Chair_N", true, 1.75f)},
            {86703L, new SittingProfile(0.37777779f, 28f, 1, -1, "Vaan's Chair_W")},
            {86737L, new SittingProfile(0.55f, 18f, 1, 1, "Vivi's Chair_E")},
            {86738L, new SittingProfile(0.5f, 23f, 1, 0, "Vivi's Chair_N", true, 1.48f)},
            {86739L, new SittingProfile(0.45f, 18f, 1, -1, "Vivi's Chair_W")},
            {86761L, new SittingProfile(0.54545456f, 25f, 1, 1, "Wesley's Chair_5")},
            {86762L, new SittingProfile(0.5f, 28f, 1, 0, "Wesley's Chair_10", true, 3.34f)},
            {86763L, new SittingProfile(0.45454547f, 25f, 1, -1, "Wesley's Chair_15")},
            {86813L, new SittingProfile(0.5714286f, 15f, 1, 1, "Wornhardt's Chair_E")},
            {86814L, new SittingProfile(0.5f, 18f, 1, 0, "Wornhardt's Chair_N", true, 1.5f)},
            {86815L, new SittingProfile(0.42857143f, 15f, 1, -1, "Wornhardt's Chair_W")},
            {86861L, new SittingProfile(0.55172414f, 21f, 1, 1, "Xyla's Chair_E")},
            {86862L, new SittingProfile(0.5f, 24f, 1, 0, "Xyla's Chair_N", true, 1.5f)},
            {86863L, new SittingProfile(0.44827586f, 21f, 1, -1, "Xyla's Chair_W")},
            {86929L, new SittingProfile(0.61290324f, 18f, 1, 1, "Zaria's Chair_E")},
            {86930L, new SittingProfile(0.5f, 22f, 1, 0, "Zaria's Chair_N", true, 1.5f)},
            {86931L, new SittingProfile(0.38709676f, 18f, 1, -1, "Zaria's Chair_W")},
            {86953L, new SittingProfile(0.53125f, 23f, 1, 1, "Cardboard Chair_15")},
            {86954L, new SittingProfile(0.5f, 23f, 1, 0, "Cardboard Chair_30", true, 2.82f)},
            {86955L, new SittingProfile(0.46875f, 23f, 1, -1, "Cardboard Chair_45")},
            {86985L, new SittingProfile(0.4883721f, 22f, 1, 1, "Phoenixmancer Chair_10")},
            {86986L, new SittingProfile(0.5f, 22f, 1, 0, "Phoenixmancer Chair_20", true, 2.82f)},
            {86987L, new SittingProfile(0.5116279f, 22f, 1, -1, "Phoenixmancer Chair_30")},
            {87021L, new SittingProfile(0.54285717f, 14f, 1, 1, "Darius' Chair_E")},
            {87022L, new SittingProfile(0.5f, 19f, 1, 0, "Darius' Chair_N", true, 1.25f)},
            {87023L, new SittingProfile(0.45714286f, 14f, 1, -1, "Darius' Chair_W")},
            {124853L, new SittingProfile(0.5f, 21f, 1, 1, "chess_chair_e")},
            {124854L, new SittingProfile(0.5f, 27f, 1, 0, "chess_chair_n", true, 1.54f)},
            {124855L, new SittingProfile(0.5f, 21f, 1, -1, "chess_chair_w")},
            {200017L, new SittingProfile(0.46666667f, 13f, 1, 1, "Fancy_Blue_Dining_Chair_4_Directions_1")},
            {200018L, new SittingProfile(0.5f, 20f, 1, 0, "Fancy_Blue_Dining_Chair_4_Directions_2", true, 0.25f)},
            {200019L, new SittingProfile(0.53333336f, 13f, 1, -1, "Fancy_Blue_Dining_Chair_4_Directions_3")},
            {200029L, new SittingProfile(0.6f, 24f, 1, 1, "Monster Mouth Chair_2")},
            {200030L, new SittingProfile(0.5f, 29f, 1, 0, "Monster Mouth Chair_1", true, 1.33f)},
            {200031L, new SittingProfile(0.4f, 24f, 1, -1, "Monster Mouth Chair_3")},
            {200065L, new SittingProfile(0.60465115f, 24f, 1, 1, "Pumpkin Chair_1")},
            {200066L, new SittingProfile(0.5f, 28f, 1, 0, "Pumpkin Chair_2", true, 1.69f)},
            {200067L, new SittingProfile(0.39534885f, 24f, 1, -1, "Pumpkin Chair_3")},
            {200101L, new SittingProfile(0.47368422f, 15f, 1, 1, "Purple Wooden Chair_3")},
            {200102L, new SittingProfile(0.5f, 22f, 1, 0, "Purple Wooden Chair_2", true, 0.91f)},
            {200103L, new SittingProfile(0.5263158f, 15f, 1, -1, "Purple Wooden Chair_1")},
            {200257L, new SittingProfile(0.5714286f, 27f, 1, 1, "pink_shell_chair_1")},
            {200258L, new SittingProfile(0.5f, 19f, 1, 0, "pink_shell_chair_3", true, 1.63f)},
            {200259L, new SittingProfile(0.42857143f, 27f, 1, -1, "pink_shell_chair_2")},
            {200529L, new SittingProfile(0.47058824f, 14f, 1, 1, "basic_wooden_chair_4_directions_1")},
            {200530L, new SittingProfile(0.5f, 20f, 1, 0, "basic_wooden_chair_4_directions_2", true, 1.1f)},
            {200531L, new SittingProfile(0.5294118f, 14f, 1, -1, "basic_wooden_chair_4_directions_3")},
            {200617L, new SittingProfile(0.475f, 23f, 1, 1, "green_couch_seat_2")},
            {200618L, new SittingProfile(0.5f, 24f, 1, 0, "green_couch_seat_0", true, 1.67f)},
            {200619L, new SittingProfile(0.525f, 23f, 1, -1, "green_couch_seat_3")},
            {200677L, new SittingProfile(0.47368422f, 17f, 1, 1, "Arched Wooden Chair_2")},
            {200678L, new SittingProfile(0.5f, 23f, 1, 0, "Arched Wooden Chair_0", true, 1.33f)},
            {200679L, new SittingProfile(0.5263158f, 17f, 1, -1, "Arched Wooden Chair_3")},
            {200681L, new SittingProfile(0.47368422f, 13f, 1, 1, "black_leather_chair_2")},
            {200682L, new SittingProfile(0.5f, 18f, 1, 0, "black_leather_chair_0", true, 1.1f)},
            {200683L, new SittingProfile(0.5263158f, 13f, 1, -1, "black_leather_chair_3")},
            {200685L, new SittingProfile(0.5f, 14f, 1, 1, "Blue Cushion Chair_3")},
            {200686L, new SittingProfile(0.5f, 21f, 1, 0, "Blue Cushion Chair_2", true, 1.17f)},
            {200687L, new SittingProfile(0.5f, 14f, 1, -1, "Blue Cushion Chair_1")},
            {200697L, new SittingProfile(0.5f, 14f, 1, 1, "bunny_chair_series_all_0")},
            {200698L, new SittingProfile(0.5f, 20f, 1, 0, "bunny_chair_series_all_3", true, 0.25f)},
            {200699L, new SittingProfile(0.5f, 14f, 1, -1, "bunny_chair_series_all_1")},
            {200801L, new SittingProfile(0.47619048f, 16f, 1, 1, "Purple Cushion Chair_1")},
            {200802L, new SittingProfile(0.5f, 24f, 1, 0, "Purple Cushion Chair_2", true, 1.24f)},
            {200803L, new SittingProfile(0.52380955f, 16f, 1, -1, "Purple Cushion Chair_3")},
            {200821L, new SittingProfile(0.5f, 14f, 1, 1, "Red Cushion Chair_1")},
            {200822L, new SittingProfile(0.5f, 18f, 1, 0, "Red Cushion Chair_2", true, 1.18f)},
            {200823L, new SittingProfile(0.5f, 14f, 1, -1, "Red Cushion Chair_3")},
            {201233L, new SittingProfile(0.59375f, 19f, 1, 1, "Snaccoon_Chair_2")},
            {201234L, new SittingProfile(0.5f, 24f, 1, 0, "Snaccoon_Chair_0", true, 1.67f)},
            {201235L, new SittingProfile(0.40625f, 19f, 1, -1, "Snaccoon_Chair_3")},
            {201729L, new SittingProfile(0.36f, 18f, 1, 1, "beach_furniture_set_4")},
            {201730L, new SittingProfile(0.5f, 14f, 1, 0, "beach_furniture_set_8", true, 1.2f)},
            {201731L, new SittingProfile(0.64f, 18f, 1, -1, "beach_furniture_set_3")},
            {201821L, new SittingProfile(0.516129f, 25f, 1, 1, "witch_furniture_set_18")},
            {201822L, new SittingProfile(0.5f, 27f, 1, 0, "witch_furniture_set_16", true, 2.05f)},
            {201823L, new SittingProfile(0.48387095f, 25f, 1, -1, "witch_furniture_set_17")},
            {201869L, new SittingProfile(0.59615386f, 21f, 1, 1, "Birthday_Furniture_Chair_1")},
            {201870L, new SittingProfile(0.5f, 22f, 1, 0, "Birthday_Furniture_Chair_2", true, 2.05f)},
            {201871L, new SittingProfile(0.3962264f, 21f, 1, -1, "Birthday_Furniture_Chair_3")},
        };

        /// <summary>
        /// Reverse index from each directional profile's Art to that profile, built by
        /// BuildDirectionalArt during type initialization; Public uses it as its last fallback. Its
        /// initializer reads DirectionalProfiles, so this field has to stay below that table.
        /// Static initializers run top to bottom, so if this field were moved above it, the table
        /// would still be null when the build ran and the build would throw.
        /// </summary>
        private static readonly Dictionary<string, SittingProfile> DirectionalArtProfiles = BuildDirectionalArt();

        /// <summary>
        /// Profiles for the seven bench and seat sprites that Public matches by literal name.
        /// Public reads them by position, from index 0 for "bench_repaired_0" through index 6 for
        /// "Salon_interior_assets_22". Reordering or inserting a row therefore changes which sprite
        /// gets which profile. Index 3, used for "wide_bench_0_a", is the only row with a third
        /// argument (4); the other rows use the two-argument form.
        /// </summary>
        private static readonly SittingProfile[] PublicProfiles =
        {
            new SittingProfile(0.47f, 25f),
            new SittingProfile(0.50f, 16f),
            new SittingProfile(0.50f, 13f),
            new SittingProfile(0.50f, 12f, 4),
            new SittingProfile(0.50f, 12f),
            new SittingProfile(0.50f, 13f),
            new SittingProfile(0.50f, 10f),
        };

        /// <summary>
        /// Exact sprite-name lookup that Public uses after its literal-name checks. Each value is
        /// read from PlacedProfiles by id while this initializer runs, so it is the same object
        /// that Placed returns for that id with variation 0. SittingProfile is a reference type, as
        /// the null results in Placed and Public require. This table must stay below
        /// PlacedProfiles, and every id used here must exist there, or the indexer throws
        /// KeyNotFoundException during type initialization. Matching is ordinal, so case, spaces
        /// and underscores must match exactly. Some ids, such as 50436 and 10364, have no name
        /// here.
        /// </summary>
        private static readonly Dictionary<string, SittingProfile> NativeArtProfiles = new Dictionary<string, SittingProfile>(StringComparer.Ordinal)
        {
            {"furniture_directional_couch_side_0", PlacedProfiles[10420]},
            {"Angelic Stool", PlacedProfiles[4445]},
            {"Anne's Chair_S", PlacedProfiles[21482]},
            {"Arched Wooden Chair_1", PlacedProfiles[50169]},
            {"Archeology Chair_S", PlacedProfiles[3969]},
            {"misc_props_13", PlacedProfiles[50130]},
            {"Bakery_Seating", PlacedProfiles[4403]},
            {"basic_wooden_chair_4_directions_0", PlacedProfiles[50132]},
            {"beach_furniture_set_7", PlacedProfiles[50432]},
            {"Birthday_Furniture_Chair_0", PlacedProfiles[50467]},
            {"black_couch_seat_1", PlacedProfiles[10384]},
            {"black_leather_chair_1", PlacedProfiles[50170]},
            {"Bloom and Doom Chair_south_0", PlacedProfiles[21372]},
            {"blue_couch_seat_1", PlacedProfiles[10547]},
            {"Blue Cushion Chair_0", PlacedProfiles[50171]},
            {"seating_1", PlacedProfiles[10185]},
            {"Pillow_blue cropped", PlacedProfiles[50076]},
            {"seating_5", PlacedProfiles[10182]},
            {"Blue Snow Yeti Bean Bag Chair_S", PlacedProfiles[21469]},
            {"Blue Snow Yeti Chair_S", PlacedProfiles[21467]},
            {"Blue Snow Yeti Lounge Chair_NS_0", PlacedProfiles[21479]},
            {"seating_4", PlacedProfiles[10181]},
            {"bunny_chair_series_all_2", PlacedProfiles[50174]},
            {"Button Stool_S", PlacedProfiles[4590]},
            {"Calico Cat Chair_S", PlacedProfiles[4121]},
            {"Candy Chair_S", PlacedProfiles[4593]},
            {"Captain's Chair", PlacedProfiles[4452]},
            {"Cardboard Chair_0", PlacedProfiles[21738]},
            {"Catherine's Chair_S_0", PlacedProfiles[21494]},
            {"Celestial Chair_south", PlacedProfiles[21362]},
            {"Claude's Chair_S", PlacedProfiles[21506]},
            {"Coal Chair_0", PlacedProfiles[21448]},
            {"Contemporary Chair_S", PlacedProfiles[3987]},
            {"Cute Dinosaur Blue Chair_S", PlacedProfiles[4209]},
            {"Cute Dinosaur Comfy Chair_S", PlacedProfiles[4212]},
            {"Cute Dinosaur Red Chair_S", PlacedProfiles[4210]},
            {"Cyberpop Student Chair_south", PlacedProfiles[21282]},
            {"Cyberpop Throne", PlacedProfiles[21272]},
            {"Darius' Chair_S", PlacedProfiles[21755]},
            {"Deadwood Chair_S", PlacedProfiles[4219]},
            {"Deep Sea Clam Chair_south", PlacedProfiles[21346]},
            {"Deep Sea Shell Chair_S", PlacedProfiles[4047]},
            {"Desert Royalty Chair_S", PlacedProfiles[4053]},
            {"Donovan's Junk Chair_S", PlacedProfiles[21527]},
            {"Dragon Claw Chair_S", PlacedProfiles[4025]},
            {"Dynus Chair_S", PlacedProfiles[4193]},
            {"Elegant Emerald Chair_0", PlacedProfiles[21432]},
            {"Elios Chair_S", PlacedProfiles[4142]},
            {"Elven Leaf Chair_2", PlacedProfiles[10404]},
            {"Elven Wood Chair_S", PlacedProfiles[3996]},
            {"Elyssia's Chair_south", PlacedProfiles[14095]},
            {"Ember Chair_0", PlacedProfiles[21447]},
            {"Fall Chair_S", PlacedProfiles[4079]},
            {"Fancy_Blue_Dining_Chair_4_Directions_0", PlacedProfiles[50004]},
            {"Phoenixmancer Chair_0", PlacedProfiles[21746]},
            {"Garden Festival Arm Chair_S", PlacedProfiles[4240]},
            {"Garden Party Chair_South_0", PlacedProfiles[14081]},
            {"Gearwork Glamour Stool", PlacedProfiles[14072]},
            {"Glorite_Player_Furniture_1", PlacedProfiles[10458]},
            {"green_couch_seat_1", PlacedProfiles[50154]},
            {"Green Tea Chair_S", PlacedProfiles[21409]},
            {"Green Wrought Iron Chair_S", PlacedProfiles[4589]},
            {"winter_fest_furniture_2", PlacedProfiles[50405]},
            {"Ice Cream Chair_0", PlacedProfiles[10398]},
            {"Iris' Chair_NS_0", PlacedProfiles[21531]},
            {"Jun's Rocking Chair_S", PlacedProfiles[21541]},
            {"Kai's Chair_s", PlacedProfiles[21560]},
            {"Karish's Chair_S", PlacedProfiles[21566]},
            {"Kitty's Chair_S", PlacedProfiles[21575]},
            {"Kitty's Comfy Chair_NS_0", PlacedProfiles[21574]},
            {"Kitty's Napping Chair_S", PlacedProfiles[21578]},
            {"Liam's Chair_NS_0", PlacedProfiles[21588]},
            {"Lucia's Chair_S", PlacedProfiles[21606]},
            {"Lucius' Chair_S", PlacedProfiles[21615]},
            {"Lynn's Chair_S", PlacedProfiles[21633]},
            {"Mage District Chair_S", PlacedProfiles[14046]},
            {"Mini Moon Chair_S", PlacedProfiles[4617]},
            {"Miyeon's Chair_S", PlacedProfiles[21641]},
            {"Monster Mouth Chair_0", PlacedProfiles[50007]},
            {"Mushroom Festival Rocking Chair_S", PlacedProfiles[4288]},
            {"Myths and Muses Chair_0", PlacedProfiles[13011]},
            {"Nathaniel's Chair_S", PlacedProfiles[21657]},
            {"Nature Chair South", PlacedProfiles[21235]},
            {"Nightclub Stool_SN", PlacedProfiles[4168]},
            {"Nivara Chair_S", PlacedProfiles[3979]},
            {"Office Chair_S", PlacedProfiles[4591]},
            {"orange_furniture_set_0", PlacedProfiles[10412]},
            {"Pet Chair_south", PlacedProfiles[21376]},
            {"Pet Festival Armchair_S", PlacedProfiles[4263]},
            {"Pet Festival Chair_S", PlacedProfiles[4262]},
            {"pink_shell_chair_0", PlacedProfiles[50064]},
            {"Pink Snow Yeti Bean Bag Chair_s", PlacedProfiles[21475]},
            {"Pink Snow Yeti Chair_s", PlacedProfiles[21473]},
            {"Pink Snow Yeti Lounge Chair_NS_0", PlacedProfiles[21480]},
            {"furnitures_8", PlacedProfiles[10822]},
            {"Pirate Life Chair_S", PlacedProfiles[4157]},
            {"pop_sensation_cast_chair_south", PlacedProfiles[21293]},
            {"pop_sensation_star_chair_south", PlacedProfiles[21292]},
            {"Princely Chair", PlacedProfiles[4412]},
            {"Pumpkin Chair_0", PlacedProfiles[50016]},
            {"Purple Cushion Chair_0", PlacedProfiles[50200]},
            {"seating_0", PlacedProfiles[10184]},
            {"Xyla_interior_assets_16", PlacedProfiles[50029]},
            {"Witch_cave_trees_1_4", PlacedProfiles[50026]},
            {"Purple Wooden Chair_0", PlacedProfiles[50025]},
            {"Radiant Royalty Chair_0", PlacedProfiles[13032]},
            {"Cafe_interior_assets_22", PlacedProfiles[10265]},
            {"Red Cushion Chair_0", PlacedProfiles[50205]},
            {"Red Tea Chair_S", PlacedProfiles[21410]},
            {"rocking_chair_3", PlacedProfiles[10258]},
            {"Rough Elven Wood Low Chair_S", PlacedProfiles[3797]},
            {"beach_dlc_furniture_5", PlacedProfiles[10830]},
            {"Shang's Chair_S_0", PlacedProfiles[21662]},
            {"Tavern_interior_assets_10", PlacedProfiles[10346]},
            {"Tavern_interior_assets_8", PlacedProfiles[10344]},
            {"Tavern_interior_assets_12", PlacedProfiles[10348]},
            {"tavern_interior_asset_sheet_45", PlacedProfiles[10343]},
            {"General_store_assets_24", PlacedProfiles[50292]},
            {"Tavern_interior_assets_11", PlacedProfiles[10347]},
            {"Tavern_interior_assets_9", PlacedProfiles[10345]},
            {"Smooth Wooden Chair_S", PlacedProfiles[3791]},
            {"Snaccoon_Chair_1", PlacedProfiles[50308]},
            {"Snaccoon Festival Chair_S", PlacedProfiles[4380]},
            {"snow_day_chair_south_0", PlacedProfiles[21328]},
            {"Spirit Petal Chair_south", PlacedProfiles[21255]},
            {"Sporty Chair_S", PlacedProfiles[4112]},
            {"Spring Chair_S", PlacedProfiles[4064]},
            {"star_chair_4_directions_0", PlacedProfiles[10386]},
            {"starlight_chair_south_0", PlacedProfiles[21303]},
            {"Steampunk Chair_S", PlacedProfiles[14038]},
            {"Striped Lounge Chair_S", PlacedProfiles[4582]},
            {"Grand_Tree_First_Floor_Interior_Assets_11", PlacedProfiles[50294]},
            {"Summer Chair_S", PlacedProfiles[4072]},
            {"Grand_Tree_Interior_Second_Floor_Assets_14", PlacedProfiles[50295]},
            {"Teal Inflatable Chair_S", PlacedProfiles[4592]},
            {"Thorian's Chair_S", PlacedProfiles[14102]},
            {"tis_the_season_wooden_chair_s", PlacedProfiles[21339]},
            {"toy_bear_chair_0", PlacedProfiles[21314]},
            {"toy_block_chair_south", PlacedProfiles[21318]},
            {"Vaan's Chair_S", PlacedProfiles[21675]},
            {"Donovan_Armchair", PlacedProfiles[4416]},
            {"Vivi's Chair_S", PlacedProfiles[21684]},
            {"Weak Wooden Chair_S", PlacedProfiles[3803]},
            {"Wesley's Chair_0", PlacedProfiles[21690]},
            {"Wildfire Chair_0", PlacedProfiles[21446]},
            {"lazyboy_chair", PlacedProfiles[4454]},
            {"Winter Chair_S", PlacedProfiles[4087]},
            {"witch_furniture_set_5", PlacedProfiles[50455]},
            {"Withergate_Player_Apartment_Chair_4_Directions_0", PlacedProfiles[10250]},
            {"withergate_chair_4_directions_0", PlacedProfiles[10431]},
            {"seating_7", PlacedProfiles[10183]},
            {"Wornhardt's Chair_S", PlacedProfiles[21703]},
            {"Xyla's Chair_S", PlacedProfiles[21715]},
            {"Yellow Tea Chair_S", PlacedProfiles[21412]},
            {"Zaria's Chair_S", PlacedProfiles[21732]},
            {"Tire Chair South", PlacedProfiles[21209]},
            {"chess_chair_s", PlacedProfiles[31213]},
            {"Director Chair (Red)_S", PlacedProfiles[4174]},
            {"Director Chair (Blue)_S", PlacedProfiles[4175]},
            {"Director Chair (Black)_S", PlacedProfiles[4176]},
            {"Director Chair (Green)_S", PlacedProfiles[4177]},
            {"Director Chair (White)_S", PlacedProfiles[4178]},
            {"Director Chair (Purple)_S", PlacedProfiles[4179]},
            {"Director Chair (Yellow)_S", PlacedProfiles[4180]},
            {"Alien Chair_S", PlacedProfiles[4233]},
            {"Spooky Chair_south", PlacedProfiles[21246]},
            {"Witherball Chair_S", PlacedProfiles[4359]},
        };

        /// <summary>
        /// Resolves the profile for a placed item from its id, its rotatable flag and its
        /// variation. Variation 0 reads PlacedProfiles by id. A non-zero variation reads
        /// DirectionalProfiles only when rotatable is true and variation is 1, 2 or 3. Every other
        /// combination returns null, including a non-zero variation on a non-rotatable item,
        /// variation 4, or a negative variation; such calls never fall back to the variation-0
        /// profile. For example, Placed(3791, true, 3) looks up 3791 * 4 + 3 = 15167.
        /// </summary>
        internal static SittingProfile Placed(int id, bool rotatable, int variation)
        {
            // A non-null result from SittingCouches overrides both tables below, even for ids that
            // also appear in them.
            SittingProfile couch = SittingCouches.Placed(id, rotatable, variation);
            // Returning here skips every table in this file; a couch result is used as it comes
            // back and is not combined with any row defined here.
            if (couch != null) return couch;
            // The id is widened to long before multiplying, so the arithmetic matches the long
            // keys without int overflow. The range check keeps a variation from landing on another
            // id's key. Without it, Placed(4174, true, 7) would compute 16696 + 7 = 16703, which
            // is 4175 * 4 + 3, the variation-3 row of the next id. Both branches use TryGetValue,
            // so an unknown id yields null rather than an exception.
            return variation != 0
                ? (rotatable && variation >= 1 && variation <= 3 && DirectionalProfiles.TryGetValue((long)id * 4L + variation, out SittingProfile directional) ? directional : null)
                : (PlacedProfiles.TryGetValue(id, out SittingProfile fixedProfile) ? fixedProfile : null);
        }

        /// <summary>
        /// Inverts DirectionalProfiles by each profile's Art so that Public can find a directional
        /// profile from a sprite name. A name that appears on two or more profiles is dropped
        /// entirely rather than mapped to whichever came first. Because of this, the result does
        /// not depend on the order in which Dictionary enumerates its values.
        /// </summary>
        private static Dictionary<string, SittingProfile> BuildDirectionalArt()
        {
            // Ordinal comparison matches NativeArtProfiles and the == checks in Public, so a name
            // that differs only in case from a stored Art does not match here either.
            Dictionary<string, SittingProfile> profiles = new Dictionary<string, SittingProfile>(StringComparer.Ordinal);
            // Collects names seen more than once. Using a set means a name appearing three times
            // is recorded once, which is all the removal pass below needs.
            HashSet<string> ambiguous = new HashSet<string>(StringComparer.Ordinal);
            // This runs from a static field initializer, so DirectionalProfiles must already be
            // assigned. A null Art on any profile would make ContainsKey throw
            // ArgumentNullException and abort type initialization.
            foreach (SittingProfile profile in DirectionalProfiles.Values)
            {
                // The first occurrence is added, and later ones only mark the name as shared. For
                // example, the rows 16673 and 16675 are both built with the string "Nightclub
                // Stool_EW", so if that is their Art, the name ends up in the ambiguous set.
                if (profiles.ContainsKey(profile.Art)) ambiguous.Add(profile.Art);
                else profiles.Add(profile.Art, profile);
            }
            // Removing after the loop means the first copy, which was already added, is dropped as
            // well. A shared name therefore resolves to nothing through this table and can only be
            // matched by SittingCouches, the literal checks or NativeArtProfiles. The loop
            // enumerates the set while removing from the dictionary, which are separate
            // collections.
            foreach (string art in ambiguous) profiles.Remove(art);
            // The returned dictionary is stored in a static readonly field, and nothing in this
            // class changes it afterwards.
            return profiles;
        }

        /// <summary>
        /// Resolves the profile for a sprite name. The search order is SittingCouches, then a fixed
        /// list of literal names, then NativeArtProfiles, then DirectionalArtProfiles, with null
        /// when none matches. Earlier stages win, so a literal check takes precedence over any
        /// dictionary entry for the same name. All comparisons are ordinal and case-sensitive:
        /// "Pink Snow Yeti Chair_S" with a capital S finds nothing in NativeArtProfiles, whose key
        /// ends in a lowercase s.
        /// </summary>
        internal static SittingProfile Public(string sprite)
        {
            // SittingCouches receives the sprite exactly as given, including null; only a non-null
            // result stops the search.
            SittingProfile couch = SittingCouches.Public(sprite);
            if (couch != null) return couch;
            // The literal branches map the seven bench sprites to PublicProfiles by position, and
            // nine directional sprites straight to their DirectionalProfiles rows. Those rows are
            // read with the indexer, which throws KeyNotFoundException if the key is ever taken
            // out of the table, unlike the TryGetValue fallbacks. A null sprite fails every ==
            // test without throwing and is replaced with string.Empty before the dictionary
            // lookups, because Dictionary rejects a null key. "basic_wooden_chair_4_directions_0"
            // is not among the literals; it resolves through NativeArtProfiles to the row for
            // 50132.
            return sprite == "bench_repaired_0" ? PublicProfiles[0] :
                sprite == "great_city_bench_directionals_0" ? PublicProfiles[1] :
                sprite == "benchesheet_0" ? PublicProfiles[2] :
                sprite == "wide_bench_0_a" ? PublicProfiles[3] :
                sprite == "wide_bench_0_b" ? PublicProfiles[4] :
                sprite == "wide_bench_1_d" ? PublicProfiles[5] :
                sprite == "Salon_interior_assets_22" ? PublicProfiles[6] :
                sprite == "basic_wooden_chair_4_directions_2" ? DirectionalProfiles[200530L] :
                sprite == "Green Wrought Iron Chair_N" ? DirectionalProfiles[18358L] :
                sprite == "beach_furniture_set_8" ? DirectionalProfiles[201730L] :
                sprite == "basic_wooden_chair_4_directions_1" ? DirectionalProfiles[200529L] :
                sprite == "basic_wooden_chair_4_directions_3" ? DirectionalProfiles[200531L] :
                sprite == "Green Wrought Iron Chair_E" ? DirectionalProfiles[18357L] :
                sprite == "Green Wrought Iron Chair_W" ? DirectionalProfiles[18359L] :
                sprite == "beach_furniture_set_4" ? DirectionalProfiles[201729L] :
                sprite == "beach_furniture_set_3" ? DirectionalProfiles[201731L] :
                (NativeArtProfiles.TryGetValue(sprite ?? string.Empty, out SittingProfile exactProfile) ? exactProfile : (DirectionalArtProfiles.TryGetValue(sprite ?? string.Empty, out SittingProfile directionalArt) ? directionalArt : null));
        }

        /// <summary>
        /// Maps a pixel value to a height along a continuous, non-decreasing three-part curve.
        /// Values up to 7 are raised by 4. Values between 7 and 17 rise at slope 0.6 from a base of
        /// 11. Values of 17 or more pass through unchanged. The pieces meet exactly, since 7 + 4 =
        /// 11 and 11 + (17 - 7) * 0.6 = 17, so there is no jump at either boundary. The output
        /// never falls below the input, and the lift shrinks from 4 at 7 to 0 at 17.
        /// </summary>
        internal static float LegHeight(float pixels)
        {
            // Worked values: 3 gives 7, 7 gives 11, 12 gives 11 + 5 * 0.6 = 14, 16 gives 16.4, and
            // 17 and 20 are returned as they are. Negative input takes the first branch, so -2
            // gives 2. NaN fails both comparisons and is returned unchanged by the last branch.
            return pixels <= 7f ? pixels + 4f : pixels < 17f ? 11f + (pixels - 7f) * .6f : pixels;
        }
    }
}

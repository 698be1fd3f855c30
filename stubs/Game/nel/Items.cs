/* Stand-in for the game's item types (nel): NelItem and its table, ItemStorage, NelItemManager, CoinStorage/CoinEntry,
 * the recipe table RCP (Recipe, RecipeIngredient, categories), RecipeDish/RecipeItemInfo, Stomach and StoreManager. Plain state. */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using XX;
using PixelLiner.PixelLinerLib;

namespace nel
{
    public partial class NelItem
    {
        [Flags] public enum CATEG : uint { NONE = 0, ETC = 1, FOOD_EATTABLE = 2, FOOD_WATER = 4, TOOL = 8, MATERIAL = 16, WATER = 32, SPECIAL = 1 << 21 }
        public interface IItemUser { }
        public delegate string FnGetNameItem(NelItem Itm, int grade, int count);
        public static Dictionary<string, NelItem> OData;
        public readonly string key;
        public ushort id;
        public int stock, price, value;
        public CATEG category;
        public FnGetNameItem FnGetName, FnGetDesc, FnGetDetail;
        public int specific_icon_id = -1;
        public Color32 SpecificColor;
        public RecipeItemInfo RecipeInfo;
        public float max_grade_enpower = 1f, max_price_enpower = 1f;
        public NelItem(string _key, int _value, int _price, int _stock) { key = _key; value = _value; price = _price; stock = _stock; }
        public static NelItem GetById(string key, bool no_error = false)
        {
            if (OData == null || key == null) return null;
            OData.TryGetValue(key, out NelItem Itm);
            return Itm;
        }
        public static NelItem CreateItemEntry(string key, NelItem Itm, int id, bool overwrite)
        {
            OData ??= new Dictionary<string, NelItem>();
            if (!overwrite && OData.TryGetValue(key, out NelItem Pre)) return Pre;
            Itm.id = (ushort)id; OData[key] = Itm; return Itm;
        }
        public static CATEG calcCateg(string s)
        {
            CATEG c = CATEG.NONE;
            foreach (string n in s.Split('|')) if (Enum.TryParse(n.Trim(), true, out CATEG v)) c |= v;
            return c;
        }
        public static string fnGetNameRecipe(NelItem Itm, int grade, int count) => Itm.key;
        public static string fnGetDescRecipe(NelItem Itm, int grade, int count) => "";
        public static string fnGetDetailRecipe(NelItem Itm, int grade, int count) => "";
        public string getLocalizedName(int grade) => FnGetName != null ? FnGetName(this, grade, 1) : key;
        /// <summary>Applies the item to its user, neither checking nor taking from the storage: 1, or 0 where nothing happened
        /// (no one to use it on).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public int Use(PR Pr, ItemStorage Storage, int grade, IItemUser Usr) => Pr != null ? 1 : 0;
    }

    public partial class ItemStorage
    {
        public interface IRow { NelItem Data { get; } }
        public partial class ObtainInfo
        {
            public readonly int[] Agrade = new int[5];
            public int top_grade;
            public int total => Agrade[0] + Agrade[1] + Agrade[2] + Agrade[3] + Agrade[4];
            public int getCount(int grade) => grade < 0 ? total : Agrade[Math.Min(grade, 4)];
            [MethodImpl(MethodImplOptions.NoInlining)]
            public void changeGradeForPrecious(int grade, int count) { int n = total; Array.Clear(Agrade); top_grade = grade; Agrade[Math.Clamp(grade, 0, 4)] = Math.Max(n, count); }
        }
        public partial class Row : IRow { public NelItem Data { get; set; } }
        public readonly string key;
        public int row_max;
        public List<IRow> ARow = new List<IRow>();
        protected readonly Dictionary<NelItem, ObtainInfo> OInfo = new Dictionary<NelItem, ObtainInfo>();
        public ItemStorage(string _key, int _row_max) { key = _key; row_max = _row_max; }
        public ObtainInfo getInfo(NelItem Itm) => Itm != null && OInfo.TryGetValue(Itm, out ObtainInfo O) ? O : null;
        public int getCount(NelItem Itm, int grade = -1) => getInfo(Itm)?.getCount(grade) ?? 0;
        public Dictionary<string, ObtainInfo> getWholeInfoDictionary()
        {
            Dictionary<string, ObtainInfo> D = new Dictionary<string, ObtainInfo>();
            foreach (KeyValuePair<NelItem, ObtainInfo> kv in OInfo) D[kv.Key.key] = kv.Value;
            return D;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public int Add(NelItem Itm, int count, int grade = 0, bool execute = true, bool fine_rows = true) => Add(Itm, count, grade, out IRow _, execute, fine_rows);
        [MethodImpl(MethodImplOptions.NoInlining)]
        public int Add(NelItem Itm, int count, int grade, out IRow Row, bool execute, bool fine_rows)
        {
            Row = null;
            if (Itm == null || count <= 0) return 0;
            if (!execute) return count;
            if (!OInfo.TryGetValue(Itm, out ObtainInfo O)) { OInfo[Itm] = O = new ObtainInfo(); ARow.Add(new Row { Data = Itm }); }
            grade = Math.Clamp(grade, 0, 4);
            O.Agrade[grade] += count; O.top_grade = Math.Max(O.top_grade, grade);
            Row = ARow.Find(R => R.Data == Itm);
            if (fine_rows) fineRows();
            return count;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public int Reduce(NelItem Itm, int count, int grade = -1, bool takeout_max = true, bool substitute = false)
        {
            ObtainInfo O = getInfo(Itm);
            if (O == null) return 0;
            int done = 0;
            for (int g = 0; g < 5 && done < count; g++)
            {
                if (grade >= 0 && g != grade) continue;
                int n = Math.Min(O.Agrade[g], count - done); O.Agrade[g] -= n; done += n;
            }
            if (O.total == 0) { OInfo.Remove(Itm); ARow.RemoveAll(R => R.Data == Itm); }
            return done;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public int tranferItems(ItemStorage Dest, bool only_movable = false)
        {
            int moved = 0;
            foreach (KeyValuePair<NelItem, ObtainInfo> kv in new List<KeyValuePair<NelItem, ObtainInfo>>(OInfo))
                for (int g = 0; g < 5; g++) { int n = kv.Value.Agrade[g]; if (n > 0) { moved += Dest.Add(kv.Key, n, g); Reduce(kv.Key, n, g); } }
            return moved;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void clearAllItems(int _max) { OInfo.Clear(); ARow.Clear(); row_max = _max; }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void copyFrom(ItemStorage Src)
        {
            clearAllItems(Src.row_max);
            foreach (KeyValuePair<NelItem, ObtainInfo> kv in Src.OInfo)
                for (int g = 0; g < 5; g++) if (kv.Value.Agrade[g] > 0) Add(kv.Key, kv.Value.Agrade[g], g);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void readBinaryFrom(ByteReader Ba) { }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void fineRows() { }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool changeGradeForPrecious(NelItem Itm, int grade, int count = 1)
        {
            ObtainInfo O = getInfo(Itm);
            if (O == null) return false;
            O.changeGradeForPrecious(grade, count); return true;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddInfo(NelItem Itm, int count, int grade) => Add(Itm, count, grade);
    }

    public partial class NelItemManager
    {
        public partial class NelItemDrop { public NelItem Itm; public int count, grade; public float x, y; }
        private readonly ItemStorage StInventory = new ItemStorage("Inventory", 32), StPrecious = new ItemStorage("Precious", 999), StEnhancer = new ItemStorage("Enhancer", 999);
        public Stomach StmNoel = new Stomach();
        public ItemStorage getInventory() => StInventory;
        public ItemStorage getInventoryPrecious() => StPrecious;
        public ItemStorage getInventoryEnhancer() => StEnhancer;
        public ItemStorage getStorageFor(NelItem Itm) => Itm == null ? null : Itm.key.StartsWith("Enhancer_") ? StEnhancer : Itm.key.StartsWith("Recipe_") || Itm.key == "enhancer_slot" ? StPrecious : StInventory;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public int getItem(NelItem Itm, int count, int grade = 0, bool show_log = true, bool no_drop = false, bool precious_only = false, bool fine_rows = true)
            => getStorageFor(Itm)?.Add(Itm, count, grade) ?? 0;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public NelItemDrop dropManual(NelItem Itm, int count, int grade, float mapx, float mapy, float vx = 0f, float vy = 0f)
            => Itm == null || count <= 0 ? null : new NelItemDrop { Itm = Itm, count = count, grade = grade, x = mapx, y = mapy };
    }

    public partial class CoinEntry
    {
        public uint count;
        [MethodImpl(MethodImplOptions.NoInlining)] public void newGame() => count = 0;
        [MethodImpl(MethodImplOptions.NoInlining)] public uint Add(uint v) => count += v;
        [MethodImpl(MethodImplOptions.NoInlining)] public uint Reduce(uint v) => count -= Math.Min(v, count);
        [MethodImpl(MethodImplOptions.NoInlining)] public void Clear() => count = 0;
        [MethodImpl(MethodImplOptions.NoInlining)] public void Set(uint v) => count = v;
        [MethodImpl(MethodImplOptions.NoInlining)] public void readBinaryFrom(ByteReader Ba) { }
    }

    public partial class CoinStorage
    {
        public enum CTYPE { GOLD, CRAFTS, JUICE }
        private static readonly CoinEntry[] AEntry = { new CoinEntry(), new CoinEntry(), new CoinEntry() };
        public static uint getCount(CTYPE type = CTYPE.GOLD) => AEntry[(int)type].count;
        public static uint addCount(int v, CTYPE type = CTYPE.GOLD, bool show_log = true) => AEntry[(int)type].Add((uint)Math.Max(0, v));
        public static uint reduceCount(int v, CTYPE type = CTYPE.GOLD, bool show_log = true) => AEntry[(int)type].Reduce((uint)Math.Max(0, v));
    }

    public enum RP_CATEG { UNDEFINED, COOK, ALCHE, ALCHE_ACT, AROMA }
    [Flags] public enum RPI_CATEG : uint { NONE = 0, FRUIT = 1, VEGI = 2, MEAT = 4, FISH = 8, MUSHROOM = 16, WATER = 32, POWDER = 64, DISH = 128 }
    public enum RPI_EFFECT { NONE, MAXHP, MAXMP, ATK, DEF, SPEED, CURE_HP, CURE_MP }

    public partial class RCP
    {
        public partial class RecipeIngredient
        {
            public NelItem Target; public Recipe TargetRecipe; public RPI_CATEG target_category; public NelItem.CATEG target_ni_category;
            public float power; public int need, max, grade, index, name_id; public bool alloc_over_quantity;
            public RecipeIngredient(NelItem _Target, Recipe _TargetRecipe, RPI_CATEG _target_category, NelItem.CATEG _target_ni_category, float _power, int _need, int _max, int _grade, int _index, int _name_id, bool _alloc_over_quantity)
            { Target = _Target; TargetRecipe = _TargetRecipe; target_category = _target_category; target_ni_category = _target_ni_category; power = _power; need = _need; max = _max; grade = _grade; index = _index; name_id = _name_id; alloc_over_quantity = _alloc_over_quantity; }
        }
        public partial class Recipe
        {
            public readonly string key; public readonly RP_CATEG categ;
            public List<RecipeIngredient> AIng = new List<RecipeIngredient>();
            public int[] Aor_splitter = new int[0];
            public NelItem Completion;
            public int cost, after_price, stockable, create_count = 1;
            public float cost_reduce_ratio = 1f;
            public bool do_not_rotting, edible_in_battle, is_water;
            public Recipe(string _key, RP_CATEG _categ) { key = _key; categ = _categ; }
        }
        public static List<Recipe> ARp = new List<Recipe>();
        [MethodImpl(MethodImplOptions.NoInlining)] public static void initScript() => ARp = new List<Recipe>();
        public static Recipe Get(string key) => ARp?.Find(R => R.key == key);
        public static RPI_CATEG calcCateg(string s, ref RPI_CATEG categ)
        {
            foreach (string n in s.Split('|')) if (Enum.TryParse(n.Trim(), true, out RPI_CATEG v)) categ |= v;
            return categ;
        }
        public static int ctg2iconId(RP_CATEG categ) => (int)categ;
    }

    public partial class RecipeDish
    {
        public RCP.Recipe Rcp; public NelItem ItemData;
        public int cost, price, calced_grade, referred;
        public readonly Dictionary<RPI_EFFECT, Vector2> OEffect = new Dictionary<RPI_EFFECT, Vector2>();
        private readonly uint id;
        public RecipeDish(RCP.Recipe _Rcp, uint _id) { Rcp = _Rcp; id = _id; }
        public uint recipe_id { [MethodImpl(MethodImplOptions.NoInlining)] get => id; }
        public RecipeDish Create(RCP.Recipe _Rcp) { Rcp = _Rcp; return this; }
        public void addCostInCreating(string key, int v) => cost += v;
        public void finalizeDish() { }
    }

    public partial class RecipeItemInfo
    {
        public NelItem Itm; public RecipeDish Dish;
        public RecipeItemInfo(NelItem _Itm, RecipeDish _Dish) { Itm = _Itm; Dish = _Dish; }
    }

    public partial class Stomach
    {
        public partial class DishInStomach
        {
            public readonly RecipeDish Dh;
            public DishInStomach(RecipeDish _Dh) { Dh = _Dh; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            public DishInStomach(ByteReader Ba) { }
        }
        public readonly List<DishInStomach> ADish = new List<DishInStomach>();
        public int cost_max = 100;
        public int cost { get { int c = 0; foreach (DishInStomach D in ADish) c += D.Dh?.cost ?? 0; return c; } }
        public float getEatableLevel(int add_cost) => Math.Max(0f, (cost_max - cost - add_cost) / (float)cost_max);
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool addEffect(RecipeDish Dh, bool fine_pr_state, bool from_eat, bool show_log) { ADish.Add(new DishInStomach(Dh)); Dh.referred++; return true; }
    }

    public partial class StoreManager
    {
        public static readonly Dictionary<string, StoreManager> OStore = new Dictionary<string, StoreManager>();
        public readonly string key;
        public StoreManager(string _key) { key = _key; }
        public static StoreManager Get(string key, bool no_make = false)
        {
            if (!OStore.TryGetValue(key, out StoreManager S) && !no_make) OStore[key] = S = new StoreManager(key);
            return S;
        }
    }
}

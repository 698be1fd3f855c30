/* Stand-in for the game menu's category list (nel.gm.UiGameMenu): while the menu is open it holds
 * one button per category in its CATEGORY_BTN designer, the button of a category found by the
 * category's value (getBtn(int)), and moving the cursor onto a category's button shows that
 * category. Plain state. */
using System.Runtime.CompilerServices;
using UnityEngine;
using XX;

namespace nel.gm
{
    public partial class UiGameMenu
    {
        /// <summary>The menu lays out its category list when it opens and drops it when it closes; the cursor on a category shows it.</summary>
        public void Update()
        {
            if (!active)
            {
                if (DsCateg != null) { Object.Destroy(DsCateg.gameObject); DsCateg = null; }
                return;
            }
            if (DsCateg == null)
            {
                Designer Ds = IN.CreateGob(gameObject, "CATEGORY_BTN").AddComponent<Designer>();
                Ds.WH(180f, 420f); Ds.init();
                for (int i = 0; i < (int)CATEG._MAX; i++) { Ds.addButton(new DsnDataButton { name = "categ_" + i, title = "categ_" + i, w = 180f, h = 42f }); Ds.Br(); }
                createCategoryBtn(Ds);
            }
            if (aBtn.PreSelected != null && (AppearC == null || selectedCategoryButton() != aBtn.PreSelected))
            {
                for (int i = 0; i < AGmcCache.Length; i++)
                    if (DsCateg.getBtn(i) is aBtn B && B == aBtn.PreSelected) { appearCategory((CATEG)i); break; }
            }
        }

        private aBtn selectedCategoryButton() => DsCateg.getBtn((int)appear_categ);
    }
}

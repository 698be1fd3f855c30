/*
 * Draws the command bar of an open main-menu window along the bottom of the title screen: the
 * cancel side on the left, the key hint in the middle and the submit side on the right. Each side
 * is one of the game's buttons that runs the side's action, and a default Side leaves its end of
 * the bar empty. Apply replaces the bar of the scene, AdvanceFade brings a new bar in, and the
 * bar takes itself down as soon as the scene leaves the state it was applied in.
 */
using System;
using nel.title;
using UnityEngine;
using XX;

namespace CradleLoader.Title
{
	/// <summary>
	/// The submit/cancel bar the title shows under a custom main-menu window.
	/// </summary>
	internal static class TitleCommandBar
	{
		private const string HostName = "-cl_command_bar";
		private const float BarHeight = 40f;
		private const float SideWidth = 180f;
		private const float BottomMargin = 28f;
		private const float BarZ = -2.5f;            // In front of the layout, behind the notices.
		private const float FadeSeconds = 0.22f;
		private const uint HintColor = 0xFFDCDCDCu;

		/// <summary>
		/// One end of the bar: a label and what clicking it does. The default value is no side.
		/// </summary>
		internal readonly struct Side
		{
			internal Side(string label, Action action, bool enabled)
			{
				Label = label;
				Action = action;
				Enabled = enabled;
			}

			internal string Label { get; }

			internal Action Action { get; }

			/// <summary>A side that is not enabled shows locked and takes no clicks.</summary>
			internal bool Enabled { get; }

			internal bool IsEmpty => string.IsNullOrEmpty(Label);
		}

		private static GameObject host;
		private static Designer bar;
		private static float fade;

		/// <summary>
		/// Replaces the bar with one for the given sides and hint; with no side and no hint the bar
		/// is only taken down.
		/// </summary>
		internal static void Apply(SceneTitleTemp scene, Side submit, Side cancel, string hint)
		{
			Remove();
			if (scene == null || (submit.IsEmpty && cancel.IsEmpty && string.IsNullOrEmpty(hint)))
				return;

			var screenW = IN.wh * 2f;
			host = IN.CreateGob(scene.gameObject, HostName, false);
			IN.PosP(host.transform, 0f, -IN.hh + BottomMargin + BarHeight / 2f, BarZ);
			host.AddComponent<StateWatch>().Watch(scene);
			bar = host.AddComponent<Designer>();
			bar.Smallest();
			bar.WH(screenW, BarHeight);
			bar.alignx = ALIGN.LEFT;
			bar.margin_in_lr = BottomMargin;
			bar.margin_in_tb = 0f;
			bar.init();

			var hintW = Mathf.Max(0f, bar.use_w - SideWidth * 2f);
			AddSide(cancel, "cl_command_cancel");
			// The hint carries the game's key tags, so it is read as markup.
			bar.addP(new DsnDataP(hint ?? "", true)
			{
				size = 14f,
				alignx = ALIGN.CENTER,
				aligny = ALIGNY.MIDDLE,
				Col = MTRX.ColTrnsp,
				TxCol = C32.d2c(HintColor),
				swidth = hintW,
				sheight = BarHeight,
			}, false);
			AddSide(submit, "cl_command_submit");
			bar.activate();
			fade = 0f;
			bar.alpha = 0f;
		}

		/// <summary>Fades a new bar in; call once per rendered frame while a window is open.</summary>
		internal static void AdvanceFade(SceneTitleTemp scene, float deltaSeconds)
		{
			if (bar == null || fade >= 1f)
				return;
			fade = Mathf.Min(1f, fade + deltaSeconds / FadeSeconds);
			bar.alpha = fade;
		}

		/// <summary>An empty side still takes its width, so the hint stays in the middle.</summary>
		private static void AddSide(Side side, string name)
		{
			if (side.IsEmpty)
			{
				bar.addP(new DsnDataP("", false) { swidth = SideWidth, sheight = BarHeight }, false);
				return;
			}
			var action = side.Action;
			var button = bar.addButtonT<nel.aBtnNel>(new DsnDataButton
			{
				name = name,
				title = name,
				skin = "normal_dark",
				skin_title = side.Label,
				w = SideWidth,
				h = BarHeight - 6f,
				fnClick = _ =>
				{
					if (action != null)
						CLAPI.Errors.Guard(action, "the command bar of a main menu window");
					return true;
				},
			});
			if (!side.Enabled)
				button.SetLocked(true, true, true);
		}

		private static void Remove()
		{
			if (host != null)
				UnityEngine.Object.Destroy(host);
			host = null;
			bar = null;
		}

		/// <summary>Takes the bar down once the scene is no longer in the state the bar was made for.</summary>
		private sealed class StateWatch : MonoBehaviour
		{
			private SceneTitleTemp scene;
			private SceneTitleTemp.STATE state;

			internal void Watch(SceneTitleTemp scene)
			{
				this.scene = scene;
				this.state = scene.state;
			}

			private void Update()
			{
				if (this.scene == null || this.scene.state != this.state)
				{
					if (host == this.gameObject)
						Remove();
					else
						UnityEngine.Object.Destroy(this.gameObject);
				}
			}
		}
	}
}

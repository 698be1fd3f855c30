/*
 * Adds mod-supplied pictures to the game's icon sets by drawing each one into unused rows of an
 * atlas texture the game already uses, then appending a frame that points at it. Each entry point
 * reads the mod's image through FromImage, sizes and places it with Place, adds a frame with
 * Append, and caches the result per owner so that repeated calls return the same frame or index.
 * Place finds the atlas through the first frame of the target sequence, measures its free rows
 * once in SpaceOf, reserves a rectangle with the shelf allocator, renders the scaled pixels and
 * writes them in. All state lives in static collections that this class never clears, so calls
 * that fail are retried later while successes are kept.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using PixelLiner;
using UnityEngine;

namespace CradleLoader.Addons.Adapters
{
	/// <summary>
	/// Custom pictures for the icon images of an <see cref="AliceProject"/>: the item icons, the magic and the
	/// enhancers. The base game draws all of them out of its pixel atlases, so each picture is blitted into the free
	/// rows of an atlas the game already holds and bound to a new frame appended to the sequence of its kind.
	/// </summary>
	internal static class AliceIconAtlas
	{
		/// <summary>
		/// Gap in pixels kept between placed pictures, at the start of each shelf row, and between
		/// the game's own images and the free region.
		/// </summary>
		private const int Padding = 2;

		/// <summary>
		/// Multiplied into each channel of a skill's fallback icon; Render shows the arithmetic.
		/// </summary>
		private static readonly Color32 Ink = new Color32(90, 83, 74, 255);

		/// <summary>
		/// Per-owner caches: once an owner's frame or index exists it is returned as it is, so each
		/// set gets at most one appended frame per owner.
		/// </summary>
		private static readonly Dictionary<string, int> itemIcons
			= new Dictionary<string, int>(StringComparer.Ordinal);
		private static readonly Dictionary<string, PxlFrame> enhancerFrames
			= new Dictionary<string, PxlFrame>(StringComparer.Ordinal);
		private static readonly Dictionary<string, PxlFrame> skillPictures
			= new Dictionary<string, PxlFrame>(StringComparer.Ordinal);
		private static readonly Dictionary<string, int> magicIconsLarge
			= new Dictionary<string, int>(StringComparer.Ordinal);
		private static readonly Dictionary<string, PxlFrame> magicIconsSmall
			= new Dictionary<string, PxlFrame>(StringComparer.Ordinal);
		/// <summary>
		/// Placed images keyed by source, size and atlas, so the same picture at the same size is
		/// copied into an atlas only once, even when several sets use it.
		/// </summary>
		private static readonly Dictionary<string, PxlImage> placed
			= new Dictionary<string, PxlImage>(StringComparer.Ordinal);
		/// <summary>
		/// Atlases already measured; unusable holds those rejected once, so they are not checked or
		/// reported again.
		/// </summary>
		private static readonly Dictionary<PxlsImgAtlas, AtlasSpace> spaces = new Dictionary<PxlsImgAtlas, AtlasSpace>();
		private static readonly HashSet<PxlsImgAtlas> unusable = new HashSet<PxlsImgAtlas>();
		/// <summary>
		/// Owners already warned about a missing image, which limits the warning to one per owner.
		/// </summary>
		private static readonly HashSet<string> warned
			= new HashSet<string>(StringComparer.Ordinal);

		internal static bool TryItemIcon(string owner, System.Func<XX.MImage> image, out int index)
		{
			index = -1;
			if (image == null)
				return false;
			if (itemIcons.TryGetValue(owner, out index))
				return true;

			var sequence = nel.MTR.AItemIcon;
			var source = FromImage(owner, image);
			var img = sequence != null && source != null
				? Place(owner, source.Value, sequence, Sizing.Fit) : null;
			if (img == null)
				return false;

			// The new frame's index is the frame count before Append adds it; for example, 40
			// existing icons give index 40.
			index = sequence.Length;
			PxlFrame frame = Append(sequence, img, string.Empty);
			// The frame is also registered under a name built from that index.
			XX.MTRX.assignPxlImages("itemrow_category." + index, frame);
			itemIcons[owner] = index;
			return true;
		}

		internal static PxlFrame EnhancerFrame(string owner, System.Func<XX.MImage> image)
		{
			if (image == null)
				return null;
			if (enhancerFrames.TryGetValue(owner, out PxlFrame frame))
				return frame;

			var sequence = nel.ENHA.SqImgIcon;
			var source = FromImage(owner, image);
			var img = sequence != null && source != null
				? Place(owner, source.Value, sequence, Sizing.Fit) : null;
			if (img == null)
				return null;

			frame = Append(sequence, img, "cradleloader_" + owner);
			enhancerFrames[owner] = frame;
			return frame;
		}

		/// <summary>
		/// The picture of a skill on the bundled skill pose, taken from the given image or, failing that, from the
		/// skill's icon in the item icon row tinted with the ink colour.
		/// </summary>
		internal static PxlFrame SkillPicture(string owner, string frameName, System.Func<XX.MImage> image,
			int itemIcon)
		{
			if (skillPictures.TryGetValue(owner, out PxlFrame frame))
				return frame;
			// The skill set is the pose's first sequence; without it there is nowhere to place the
			// picture, and nothing is cached.
			var sequence = nel.SkillManager.PPose?.getSequence(0);
			if (sequence == null)
				return null;

			var source = image != null ? FromImage(owner, image) : null;
			// With no image given, the fallback is final and cached; with an image given but not
			// yet loaded, the fallback is returned but left uncached.
			bool cacheable = image == null ||
				source.HasValue; // a not-yet-loaded file is retried on the next call

			if (source == null)
			{
				// Fallback: reuse the icon already in the item icon atlas, taking only its UV
				// rectangle and size, and tint it with Ink.
				var icon = (nel.MTR.AItemIcon?.getFrame(itemIcon)?.getLayer(0))?.Img;
				var texture = icon?.I;
				if (texture == null)
					return null;
				source = new Source(texture, icon.RectIUv, icon.width, icon.height, Ink);
			}

			var img = Place(owner, source.Value, sequence, Sizing.Picture);
			if (img == null)
				return null;

			// A frame of that name already in the sequence is reused by pointing its first layer
			// at the new image, so repeat calls don't append duplicates.
			frame = sequence.getFrameByName(frameName);
			if (frame != null)
			{
				var layers = frame.ALay;
				if (layers != null && layers.Length != 0 && !ReferenceEquals(layers[0].Img, img))
					layers[0].Img = img;
			}
			else
				frame = Append(sequence, img, frameName);

			if (cacheable)
				skillPictures[owner] = frame;
			return frame;
		}

		/// <summary>
		/// The large set of the magic icons; returns the index of the appended frame.
		/// </summary>
		internal static int MagicIconLarge(string owner, System.Func<XX.MImage> image)
		{
			if (image == null)
				return -1;
			if (magicIconsLarge.TryGetValue(owner, out int index))
				return index;

			var sequence = nel.MTR.AMagicIconL;
			var source = FromImage(owner, image);
			var img = sequence != null && source != null
				? Place(owner, source.Value, sequence, Sizing.Icon) : null;
			if (img == null)
				return -1;

			// As in TryItemIcon, the index is the count before the append.
			index = sequence.countFrames();
			Append(sequence, img, "cradleloader_" + owner);
			magicIconsLarge[owner] = index;
			return index;
		}

		/// <summary>
		/// The same pictures in the small set of the magic icons.
		/// </summary>
		internal static PxlFrame MagicIconSmall(string owner, System.Func<XX.MImage> image)
		{
			if (image == null)
				return null;
			if (magicIconsSmall.TryGetValue(owner, out PxlFrame frame))
				return frame;

			var sequence = nel.MTR.AMagicIconS;
			var source = FromImage(owner, image);
			var img = sequence != null && source != null
				? Place(owner, source.Value, sequence, Sizing.Icon) : null;
			if (img == null)
				return null;

			frame = Append(sequence, img, "cradleloader_" + owner);
			magicIconsSmall[owner] = frame;
			return frame;
		}

		/// <summary>
		/// The texture and the pixel area of a picture made by this class; <c>false</c> for the bundled ones, which
		/// are already in an atlas of the game.
		/// </summary>
		internal static bool TryGetPlacement(PxlImage image, out Texture2D texture, out RectInt rect)
		{
			texture = null;
			rect = default;
			// Only images whose atlas was measured by SpaceOf are reported; images in any other
			// atlas return false.
			if (image?.AtlasI == null || !spaces.TryGetValue(image.AtlasI, out AtlasSpace space))
				return false;
			texture = space.Texture;
			Rect uv = image.RectIUv;
			// UVs are turned back into pixels by scaling with the texture size; for example, uv.x
			// 0.25 on a 512-wide texture gives x 128.
			rect = new RectInt(Mathf.RoundToInt(uv.x * texture.width), Mathf.RoundToInt(uv.y * texture.height),
				image.width, image.height);
			return true;
		}

		/// <summary>
		/// The texture of an addon's icon image, or <c>null</c> when the file isn't loaded.
		/// </summary>
		private static Source? FromImage(string owner, System.Func<XX.MImage> image)
		{
			Texture texture;
			// The image delegate may throw; the exception is reported and treated like a missing
			// file.
			try { texture = image()?.Tx; }
			catch (Exception e) { AddonDiagnostics.Report(e, "reading the icon image of " + owner); return null; }

			// A texture named CLRes_Placeholder counts as not loaded, just like null.
			if (texture == null || texture.name == "CLRes_Placeholder")
			{
				if (warned.Add(owner))
					Plugin.Logger.LogWarning("[CradleLoader.Addons] The icon image of " + owner + " isn't loaded "
						+ "(is the file in Res?); using the default icon.");
				return null;
			}
			// A loaded file uses its whole texture (UV 0 to 1) at its own size and has no tint.
			return new Source(texture, new Rect(0f, 0f, 1f, 1f), texture.width, texture.height, null);
		}

		private static PxlImage Place(string owner, Source source, PxlSequence sizeReference, Sizing sizing)
		{
			// The target atlas is the one holding the image of the sequence's first frame; the
			// same sequence also supplies the sizes used for scaling.
			PxlsImgAtlas atlas = sizeReference.getFrame(0)?.getLayer(0)?.Img?.AtlasI;
			var space = atlas != null ? SpaceOf(atlas) : null;
			if (space == null)
				return null;

			(int width, int height) = sizing == Sizing.Picture ? PictureSize(source.Width, source.Height,
				sizeReference)
				: sizing == Sizing.Icon ? IconSize(source.Width, source.Height, sizeReference)
				: FitSize(source.Width, source.Height, sizeReference);
			// The key joins the source key with the final size and the atlas, so one picture
			// scaled two ways gets two placements.
			string key = source.Key + ":" + width + "x" + height + "@" + atlas.GetHashCode();
			if (placed.TryGetValue(key, out PxlImage existing))
				return existing;

			// Allocate moves the cursor even when it fails, since it wraps to a new row first, so
			// the cursor is saved here and restored on any failure to leave the free space
			// unchanged.
			int cursorX = space.CursorX, cursorY = space.CursorY, rowHeight = space.RowHeight;
			if (!Allocate(space, width, height, out int x, out int y))
			{
				space.CursorX = cursorX;
				space.CursorY = cursorY;
				space.RowHeight = rowHeight;
				Plugin.Logger.LogWarning("[CradleLoader.Addons] No room left in the atlas for the picture of "
					+ owner + "; using the default.");
				return null;
			}

			try
			{
				Texture2D pixels = Render(source, width, height, space.Texture.format);
				// The scratch texture is destroyed whether or not the write succeeds.
				try { Write(space.Texture, pixels, x, y); }
				finally { UnityEngine.Object.Destroy(pixels); }
			}
			catch (Exception e)
			{
				space.CursorX = cursorX;
				space.CursorY = cursorY;
				space.RowHeight = rowHeight;
				AddonDiagnostics.Report(e, "copying the picture of " + owner + " into an atlas");
				return null;
			}

			// The new image refers to a rectangle of the atlas and is registered with the atlas's
			// pChar.
			var img = new PxlImage(atlas.pChar, default);
			img.set_I(atlas, new Rect(x, y, width, height));
			atlas.pChar.assignImage(img);
			placed[key] = img;
			return img;
		}

		private static AtlasSpace SpaceOf(PxlsImgAtlas atlas)
		{
			if (spaces.TryGetValue(atlas, out AtlasSpace space))
				return space;
			if (unusable.Contains(atlas))
				return null;

			try
			{
				// Only Texture2D atlases can be written; anything else returns null without being
				// marked unusable, so it is checked again on the next call.
				var texture = atlas.getImage() as Texture2D;
				if (texture == null)
					return null;

				// A texture not of the laid-out size, or of a format other than ARGB32/RGBA32, isn't written to
				if (atlas.input_width != texture.width || atlas.input_height != texture.height
					|| IsUnsupportedFormat(texture.format))
				{
					unusable.Add(atlas);
					Plugin.Logger.LogWarning("[CradleLoader.Addons] Atlas " + atlas.pChar?.title
						+ " is " + texture.width + "x" + texture.height + " " + texture.format
						+ " (laid out for " + atlas.input_width + "x" + atlas.input_height + "); "
						+ "custom pictures aren't supported with it.");
					return null;
				}

				// The laid-out image positions are read by reflection from the Apos field; if the
				// field is missing or of another type, the atlas is disabled.
				var layout = typeof(PxlsImgAtlas)
					.GetField("Apos", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
					?.GetValue(atlas) as PxlsImgAtlasUv[];
				if (layout == null)
				{
					unusable.Add(atlas);
					Plugin.Logger.LogWarning("[CradleLoader.Addons] Couldn't read the layout of atlas "
						+ atlas.pChar?.title + "; custom pictures are off for it.");
					return null;
				}

				// Free space starts past the largest y + height among laid-out images; for
				// example, a 1024-high texture whose images reach 900 gives FreeTop 1024 - 900 - 2
				// = 122.
				int bottom = 0;
				foreach (PxlsImgAtlasUv used in layout)
					bottom = Math.Max(bottom, used.y + used.height);
				// FreeTop can be zero or negative when the atlas is full, and Allocate then
				// rejects every request.
				space = new AtlasSpace { Texture = texture, FreeTop = texture.height - bottom - Padding };
				spaces[atlas] = space;
				Plugin.Logger.LogInfo("[CradleLoader.Addons] Atlas " + atlas.pChar?.title + " "
					+ texture.width + "x" + texture.height + " " + texture.format
					+ (texture.isReadable ? " (readable)" : string.Empty) + ", "
					+ Math.Max(0, space.FreeTop) + " free rows for custom pictures.");
				return space;
			}
			catch (Exception e)
			{
				unusable.Add(atlas);
				AddonDiagnostics.Report(e, "preparing an atlas for custom pictures");
				return null;
			}
		}

		private static bool IsUnsupportedFormat(TextureFormat format)
			=> format != TextureFormat.ARGB32 && format != TextureFormat.RGBA32;

		/// <summary>A shelf allocator over the free rows of the texture.</summary>
		private static bool Allocate(AtlasSpace space, int width, int height, out int x, out int y)
		{
			// When the picture doesn't fit in the current row, a new row starts past the tallest
			// picture of the old one; for example, on a 64-wide texture with CursorX 24, a 40-wide
			// picture needs 24 + 40 + 2 = 66 > 64, so it wraps to x 2.
			if (space.CursorX + width + Padding > space.Texture.width)
			{
				space.CursorX = Padding;
				space.CursorY += space.RowHeight + Padding;
				space.RowHeight = 0;
			}
			x = space.CursorX;
			y = space.CursorY;
			// A picture wider than the texture minus both paddings, or one reaching past FreeTop,
			// fails after the cursor has already moved, which Place undoes.
			if (width + Padding * 2 > space.Texture.width || y + height > space.FreeTop)
				return false;

			// On success the cursor moves past the picture and its padding, and the row height
			// grows to the tallest picture in the row.
			space.CursorX += width + Padding;
			space.RowHeight = Math.Max(space.RowHeight, height);
			return true;
		}

		private static (int width, int height) LargestIn(PxlSequence reference)
		{
			int width = 0, height = 0;
			// Frames or layers with no image are skipped; an empty set gives (0, 0), which the
			// sizing methods treat as no limit.
			for (int count = reference.countFrames(), i = 0; i < count; i++)
			{
				var img = reference.getFrame(i)?.getLayer(0)?.Img;
				if (img == null)
					continue;
				width = Math.Max(width, img.width);
				height = Math.Max(height, img.height);
			}
			return (width, height);
		}

		/// <summary>The picture scaled down to fit the icon of the set it's meant for (never scaled up).</summary>
		private static (int width, int height) FitSize(int width, int height, PxlSequence reference)
		{
			var (maxWidth, maxHeight) = LargestIn(reference);
			// Pictures already within the largest frame, and sets with no size, keep their size,
			// clamped to at least 1 pixel.
			if (maxWidth <= 0 || maxHeight <= 0 || width <= maxWidth && height <= maxHeight)
				return (Math.Max(1, width), Math.Max(1, height));
			// The smaller ratio keeps the aspect; for example, 64x32 into 16x16 gives scale 0.25
			// and so 16x8.
			float scale = Math.Min((float)maxWidth / width, (float)maxHeight / height);
			return (Math.Max(1, Mathf.RoundToInt(width * scale)), Math.Max(1, Mathf.RoundToInt(height * scale)));
		}

		/// <summary>
		/// Artwork no bigger than half the largest frame of the set is shown at the largest whole multiple that
		/// fits in that half; anything bigger is sized like <see cref="FitSize"/>.
		/// </summary>
		private static (int width, int height) PictureSize(int width, int height, PxlSequence reference)
		{
			var (maxWidth, maxHeight) = LargestIn(reference);
			if (maxWidth <= 0 || maxHeight <= 0 || width > maxWidth / 2 || height > maxHeight / 2)
				return FitSize(width, height, reference);

			// Integer division picks the whole multiple; for example, a largest frame of 32x32 and
			// an 8x6 picture give min(16/8, 16/6) = 2, so 16x12.
			int scale = Math.Max(1, Math.Min((maxWidth / 2) / Math.Max(1, width),
				(maxHeight / 2) / Math.Max(1, height)));
			return (width * scale, height * scale);
		}

		/// <summary>
		/// A picture that fits the largest icon of the set grows by the largest whole multiple that still fits;
		/// anything bigger is scaled down to fit.
		/// </summary>
		private static (int width, int height) IconSize(int width, int height, PxlSequence reference)
		{
			var (maxWidth, maxHeight) = LargestIn(reference);
			if (maxWidth <= 0 || maxHeight <= 0 || width <= 0 || height <= 0 || width > maxWidth || height > maxHeight)
				return FitSize(width, height, reference);

			// For example, a 16x16 largest icon and a 5x7 picture give min(16/5, 16/7) = min(3, 2)
			// = 2, so 10x14.
			int scale = Math.Max(1, Math.Min(maxWidth / width, maxHeight / height));
			return (width * scale, height * scale);
		}

		/// <summary>
		/// Blits the source through a render texture with point filtering, so pixel art keeps its hard edges, and
		/// applies the tint if there is one.
		/// </summary>
		private static Texture2D Render(Source source, int width, int height, TextureFormat format)
		{
			// The source's filter mode and the active render texture are shared state, so both are
			// saved here and restored in the finally block.
			var filterMode = source.Texture.filterMode;
			var previous = RenderTexture.active;
			var target = RenderTexture.GetTemporary(width, height, 0, RenderTextureFormat.ARGB32,
				RenderTextureReadWrite.sRGB);
			try
			{
				source.Texture.filterMode = FilterMode.Point;
				// A scale and offset equal to the UV rectangle make the blit copy just that part
				// of the source onto the whole target, resizing it on the way.
				Graphics.Blit(source.Texture, target, source.Uv.size, source.Uv.position);

				// ReadPixels reads from the active render texture, so the target is made active
				// first.
				RenderTexture.active = target;
				// The pixels are read into a texture of the atlas's own format so that Write can
				// copy them straight in.
				var pixels = new Texture2D(width, height, format, false, false);
				pixels.ReadPixels(new Rect(0f, 0f, width, height), 0, 0, false);
				if (source.Tint is Color32 tint)
				{
					var colors = pixels.GetPixels32();
					// Each channel is multiplied by the tint in integer arithmetic; for example,
					// red 200 with tint red 90 gives 200 * 90 / 255 = 70.
					for (int i = 0; i < colors.Length; i++)
						colors[i] = new Color32((byte)(colors[i].r * tint.r / 255),
							(byte)(colors[i].g * tint.g / 255), (byte)(colors[i].b * tint.b / 255),
							(byte)(colors[i].a * tint.a / 255));
					pixels.SetPixels32(colors);
				}
				pixels.Apply(false, false);
				return pixels;
			}
			finally
			{
				source.Texture.filterMode = filterMode;
				RenderTexture.active = previous;
				RenderTexture.ReleaseTemporary(target);
			}
		}

		private static void Write(Texture2D atlas, Texture2D pixels, int x, int y)
		{
			// A CPU-readable atlas has its pixels set and uploaded; otherwise the copy is done on
			// the GPU with Graphics.CopyTexture into mip 0 at (x, y).
			if (atlas.isReadable)
			{
				atlas.SetPixels32(x, y, pixels.width, pixels.height, pixels.GetPixels32());
				atlas.Apply(false, false);
				return;
			}
			Graphics.CopyTexture(pixels, 0, 0, 0, 0, pixels.width, pixels.height, atlas, 0, 0, x, y);
		}

		/// <summary>
		/// Appends to the sequence a new frame with one layer holding the image, offset by half a pixel for images
		/// with an odd size.
		/// </summary>
		private static PxlFrame Append(PxlSequence sequence, PxlImage image, string name)
		{
			var frame = new PxlFrame(sequence, null) { name = name };
			var layer = new PxlLayer(frame) { name = "cradleloader", alpha = 100f };
			layer.Img = image;
			if (image.width % 2 == 1)
				layer.x += 0.5f;
			if (image.height % 2 == 1)
				layer.y += 0.5f;
			frame.ALay = new[] { layer };

			// The frames are copied into an array one longer and replaced as a whole, which puts
			// the new frame last, at index count.
			int count = sequence.countFrames();
			var frames = new PxlFrame[count + 1];
			sequence.ListupFrames(frames, 0);
			frames[count] = frame;
			sequence.replaceFrameArray(frames);
			return frame;
		}

		/// <summary>
		/// The free rows of an atlas and the shelf cursor over them.
		/// </summary>
		private sealed class AtlasSpace
		{
			/// <summary>
			/// FreeTop is the limit that y + height of any picture may not pass.
			/// </summary>
			internal Texture2D Texture;
			internal int FreeTop, RowHeight;
			/// <summary>
			/// The shelf cursor starts one padding in from the corner.
			/// </summary>
			internal int CursorX = Padding, CursorY = Padding;
		}

		/// <summary>The texture, UV rectangle and size of an icon image, and an optional tint.</summary>
		private readonly struct Source
		{
			internal Source(Texture texture, Rect uv, int width, int height, Color32? tint)
			{
				Texture = texture;
				Uv = uv;
				Width = width;
				Height = height;
				Tint = tint;
			}

			internal Texture Texture { get; }
			internal Rect Uv { get; }
			internal int Width { get; }
			internal int Height { get; }
			internal Color32? Tint { get; }

			/// <summary>
			/// Identifies the picture by texture instance, UV rectangle and tint, so the same area
			/// of a texture with and without a tint is kept apart.
			/// </summary>
			internal string Key => Texture.GetInstanceID() + ":" + Uv + ":" + Tint;
		}

		/// <summary>How a picture is sized for its set.</summary>
		private enum Sizing
		{
			Fit,
			Picture,
			Icon,
		}
	}
}

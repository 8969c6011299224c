using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ImpedRender.Library;
using ImpedRender.Library.Rendering;
using ImpedRender.Library.Rendering.Coord;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Xunit;

namespace PrivoTo.Tests {
	public class RenderTests {
		private const int Width = 300, Height = 200;

		// Test helper: every MonoGame call runs on this one thread, with one host (one device per process).
		private static readonly UIThread GfxThread = new UIThread();
		private static OffscreenGamePlatform host;

		private static T OnGfx<T>(Func<OffscreenGamePlatform, T> action) {
			var result = new TaskCompletionSource<T>();
			GfxThread.BeginInvoke(() => {
				try {
					host ??= new OffscreenGamePlatform(Width, Height);
					result.SetResult(action(host));
				} catch (Exception e) {
					result.SetException(e);
				}
			});
			return result.Task.GetAwaiter().GetResult();
		}

		private static readonly ColorScheme Scheme = new ColorScheme(new ColorScheme.ColorData(0f, Color.Blue), new ColorScheme.ColorData(10f, Color.Red));
		private static readonly Descartes2D[] Corners = {
			new Descartes2D(0f, 0f), new Descartes2D(1f, 0f), new Descartes2D(1f, 1f), new Descartes2D(0f, 1f),
		};

		/// <summary>
		/// A square of two triangles (values 1: lower right, 9: upper left) coloured by the scheme, sensors on its corners.
		/// </summary>
		private static SensorGame CreateGame(OffscreenGamePlatform platform) {
			var game = new SensorGame(platform);
			game.Initialize();
			game.SensorPositionsInM = Corners;
			game.ColorScheme = Scheme;
			game.RawData = new TreeLayerRenderer.RenderData(new[] {
				new Triangle2D<Descartes2D>(Corners[0], Corners[1], Corners[2], Scheme.GetColorAt(1f)),
				new Triangle2D<Descartes2D>(Corners[0], Corners[2], Corners[3], Scheme.GetColorAt(9f)),
			}, new[] { 1f, 9f });
			return game;
		}

		/// <summary>
		/// Renders frames (the layout settles after the colour bar's first draw) and decodes the PNG of the last.
		/// </summary>
		private static Color[] Render(OffscreenGamePlatform platform, SensorGame game, int mouseX = -1, int mouseY = -1, int frames = 3) {
			for (var i = 0; i < frames; i++) {
				platform.RenderFrame(game, new MouseState(mouseX, mouseY, 0, ButtonState.Released, ButtonState.Released, ButtonState.Released, ButtonState.Released, ButtonState.Released));
			}
			using var png = platform.GetScreenshotStream();
			using var texture = Texture2D.FromStream(platform.GraphicsDevice, png);
			Assert.Equal((Width, Height), (texture.Width, texture.Height));
			var pixels = new Color[Width * Height];
			texture.GetData(pixels);
			return pixels;
		}

		private static int Count(Color[] pixels, Color color) => pixels.Count(p => p == color);

		/// <summary>
		/// The bounding box of the pixels of the given colours right of the colour bar (x 10 to 30): the mesh square.
		/// </summary>
		private static (int minX, int minY, int maxX, int maxY) Bounds(Color[] pixels, params Color[] colors) {
			var indexes = Enumerable.Range(0, pixels.Length).Where(i => i % Width > 30 && colors.Contains(pixels[i])).ToArray();
			return (indexes.Min(i => i % Width), indexes.Min(i => i / Width), indexes.Max(i => i % Width), indexes.Max(i => i / Width));
		}

		private static void AssertClose(Color expected, Color actual) {
			Assert.True(Math.Abs(expected.R - actual.R) <= 4 && Math.Abs(expected.G - actual.G) <= 4 && Math.Abs(expected.B - actual.B) <= 4, $"{expected} != {actual}");
		}

		private static List<Exception> CollectErrors() {
			var errors = new List<Exception>();
			ErrorReportSource.UnhandledException += (e, gui, state, file, member, line) => errors.Add(e);
			return errors;
		}

		[Fact]
		public void FrameShowsTrianglesInSchemeColoursSensorMarkersAndColourBar() {
			var errors = CollectErrors();
			var pixels = OnGfx(platform => {
				using var game = CreateGame(platform);
				return Render(platform, game);
			});
			Assert.Empty(errors);

			Color low = Scheme.GetColorAt(1f), high = Scheme.GetColorAt(9f);
			Assert.True(Count(pixels, low) > 5000);
			Assert.True(Count(pixels, high) > 5000);
			var (minX, minY, maxX, maxY) = Bounds(pixels, low, high);
			// The square sits right of the colour bar and its labels, centred in the rest.
			Assert.True(minX > 60 && maxX < Width - 10 && maxY - minY > 100, $"{minX} {minY} {maxX} {maxY}");
			Assert.Equal(low, pixels[(maxY - 10) * Width + maxX - 10]);
			Assert.Equal(high, pixels[(minY + 10) * Width + minX + 10]);
			// A black marker on every corner of the square.
			foreach (var (x, y) in new[] { (minX - 5, minY - 5), (maxX + 5, minY - 5), (minX - 5, maxY + 5), (maxX + 5, maxY + 5) }) {
				Assert.Equal(Color.Black, pixels[y * Width + x]);
			}
			// The bar: the scheme's first value at the bottom, its last at the top.
			AssertClose(Color.Blue, pixels[(Height - 12) * Width + 20]);
			AssertClose(Color.Red, pixels[11 * Width + 20]);
			Assert.Equal(Color.Beige, pixels[Width - 2]);
		}

		[Fact]
		public void WireframeDrawsOnlyTheEdges() {
			var (solid, wireframe) = OnGfx(platform => {
				using var game = CreateGame(platform);
				var first = Render(platform, game);
				game.ShowWireframe = true;
				return (first, Render(platform, game));
			});
			Color low = Scheme.GetColorAt(1f), high = Scheme.GetColorAt(9f);
			var edges = Count(wireframe, low) + Count(wireframe, high);
			Assert.InRange(edges, 100, Count(solid, low) / 10);
			var (minX, minY, _, _) = Bounds(solid, low, high);
			Assert.Equal(Color.Beige, wireframe[(minY + 10) * Width + minX + 10]);
		}

		[Fact]
		public void MouseOverColorIndicatorGivesTheValueUnderTheMouse() {
			var values = OnGfx(platform => {
				using var game = CreateGame(platform);
				var (minX, minY, maxX, maxY) = Bounds(Render(platform, game), Scheme.GetColorAt(1f), Scheme.GetColorAt(9f));
				var changes = new List<string>();
				game.PropertyChanged += (s, e) => changes.Add(e.PropertyName + "=" + game.MouseOverColorIndicator);
				Render(platform, game, maxX - 10, maxY - 10, 1);
				Render(platform, game, minX + 10, minY + 10, 1);
				Render(platform, game, Width - 5, 5, 1);
				return changes;
			});
			Assert.Equal(new[] { "MouseOverColorIndicator=1", "MouseOverColorIndicator=9", "MouseOverColorIndicator=NaN" }, values);
		}
	}
}

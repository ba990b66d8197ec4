// Stand-in for the game engine's screen system (TaleWorlds.Engine.Screens,
// TaleWorlds.Engine.GauntletUI, TaleWorlds.MountAndBlade.View.Missions): a stack of screens, each
// holding layers, and the Gauntlet layer that loads a module's movie.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TaleWorlds.Engine.Screens;
using TaleWorlds.GauntletUI.Data;
using TaleWorlds.Library;

namespace TaleWorlds.Engine.Screens
{
    public enum InputUsageMask
    {
        All
    }

    public class InputRestrictions
    {
        public bool MouseVisibility { get; private set; }

        public InputUsageMask InputUsageMask { get; private set; }

        public void SetInputRestrictions(bool isMouseVisible, InputUsageMask mask)
        {
            this.MouseVisibility = isMouseVisible;
            this.InputUsageMask = mask;
        }
    }

    public abstract class ScreenLayer
    {
        public bool IsFocusLayer { get; set; }

        public InputRestrictions InputRestrictions { get; } = new InputRestrictions();
    }

    public abstract class ScreenBase
    {
        private readonly List<ScreenLayer> _layers = new List<ScreenLayer>();

        public IReadOnlyList<ScreenLayer> Layers => this._layers;

        public void AddLayer(ScreenLayer layer) => this._layers.Add(layer);

        public void RemoveLayer(ScreenLayer layer) => this._layers.Remove(layer);

        protected internal virtual void OnInitialize()
        {
        }

        protected internal virtual void OnActivate()
        {
        }

        protected internal virtual void OnDeactivate()
        {
        }

        protected internal virtual void OnFinalize()
        {
        }
    }

    /// <summary>
    /// The top screen is the active one: pushing a screen deactivates the one below, popping it
    /// finalizes it and activates the one below again.
    /// </summary>
    public static class ScreenManager
    {
        private static readonly Stack<ScreenBase> _screens = new Stack<ScreenBase>();

        public static ScreenBase TopScreen => _screens.Count > 0 ? _screens.Peek() : null;

        public static ScreenLayer FocusedLayer { get; private set; }

        public static void PushScreen(ScreenBase screen)
        {
            TopScreen?.OnDeactivate();
            _screens.Push(screen);
            screen.OnInitialize();
            screen.OnActivate();
        }

        public static void PopScreen()
        {
            ScreenBase screen = _screens.Pop();
            screen.OnDeactivate();
            screen.OnFinalize();
            TopScreen?.OnActivate();
        }

        public static void TrySetFocus(ScreenLayer layer)
        {
            if (layer.IsFocusLayer)
            {
                FocusedLayer = layer;
            }
        }

        public static void TryLoseFocus(ScreenLayer layer)
        {
            if (FocusedLayer == layer)
            {
                FocusedLayer = null;
            }
        }
    }
}

namespace TaleWorlds.Engine.GauntletUI
{
    public class GauntletLayer : ScreenLayer
    {
        private readonly List<GauntletMovie> _movies = new List<GauntletMovie>();

        /// <summary>
        /// One layer is drawn here, so its order and category change nothing.
        /// </summary>
        public GauntletLayer(int localOrder, string categoryId)
        {
        }

        public IReadOnlyList<GauntletMovie> Movies => this._movies;

        /// <summary>
        /// Movies are the GUI/Prefabs files of the game's modules; the game runs from
        /// &lt;game&gt;/bin/Win64_Shipping_Client, two folders below the game's own.
        /// </summary>
        public GauntletMovie LoadMovie(string movieName, ViewModel dataSource)
        {
            string modulesPath = Path.Combine(Directory.GetCurrentDirectory(), "..", "..", "Modules");
            string moviePath = Directory.GetDirectories(modulesPath)
                .Select(module => Path.Combine(module, "GUI", "Prefabs", movieName + ".xml"))
                .FirstOrDefault(File.Exists);
            if (moviePath == null)
            {
                throw new FileNotFoundException("No module has the movie " + movieName);
            }

            GauntletMovie movie = new GauntletMovie(moviePath, dataSource);
            this._movies.Add(movie);
            return movie;
        }
    }
}

namespace TaleWorlds.MountAndBlade.View.Missions
{
    public static class ViewCreatorManager
    {
        public static T CreateScreenView<T>() where T : ScreenBase, new() => new T();
    }
}

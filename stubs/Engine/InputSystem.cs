// Stand-in for the game engine's TaleWorlds.InputSystem: the hot key categories that the game
// registers, and the key and mouse state that the game stand-in sets from its typed commands.
using System.Collections.Concurrent;
using System.Collections.Generic;
using TaleWorlds.Library;

namespace TaleWorlds.InputSystem
{
    public enum InputKey
    {
        RightMouseButton,
        ControllerLTrigger
    }

    public class Key
    {
        public Key(InputKey inputKey)
        {
            this.InputKey = inputKey;
        }

        public InputKey InputKey { get; }
    }

    public class GameKey
    {
        public GameKey(string stringId, InputKey primaryKey, InputKey controllerKey)
        {
            this.StringId = stringId;
            this.PrimaryKey = new Key(primaryKey);
            this.ControllerKey = new Key(controllerKey);
        }

        public string StringId { get; }

        public Key PrimaryKey { get; }

        public Key ControllerKey { get; }
    }

    public class GameKeyContext
    {
        public GameKeyContext(string gameKeyCategoryId, params GameKey[] gameKeys)
        {
            this.GameKeyCategoryId = gameKeyCategoryId;
            this.RegisteredGameKeys = new MBReadOnlyList<GameKey>(gameKeys);
        }

        public string GameKeyCategoryId { get; }

        public MBReadOnlyList<GameKey> RegisteredGameKeys { get; }
    }

    public static class HotKeyManager
    {
        private static readonly Dictionary<string, GameKeyContext> _categories = new Dictionary<string, GameKeyContext>();

        public static void RegisterContext(GameKeyContext category)
        {
            _categories[category.GameKeyCategoryId] = category;
        }

        public static GameKeyContext GetCategory(string categoryId) => _categories[categoryId];
    }

    /// <summary>
    /// Read from the game thread and from the module's block loop alike, so the held keys are kept
    /// in a concurrent set.
    /// </summary>
    public static class Input
    {
        private static readonly ConcurrentDictionary<InputKey, bool> _keysDown = new ConcurrentDictionary<InputKey, bool>();

        public static float MouseMoveX { get; set; }

        public static float MouseMoveY { get; set; }

        public static bool IsKeyDown(InputKey key) => _keysDown.ContainsKey(key);

        public static void SetKeyDown(InputKey key, bool isDown)
        {
            if (isDown)
            {
                _keysDown[key] = true;
            }
            else
            {
                _keysDown.TryRemove(key, out bool _);
            }
        }
    }
}

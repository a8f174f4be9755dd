using System.Globalization;
using System.Reflection;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.UI.Phone;
using MelonLoader;
using MelonLoader.Utils;
using S1API.PhoneApp;
using UnityEngine;
using UnityEngine.UI;

namespace FlashLightEnhanced.Example;

/// <summary>
/// Does the part of the loader, the game and S1API: loads the mod, holds the phone with its
/// flashlight, gives each phone app a screen, and takes the player's commands, each followed by a
/// frame one second later.
/// </summary>
public sealed class Host
{
    public readonly MelonMod Mod;
    public readonly Light Spotlight, OtherLight;
    private readonly List<(PhoneApp App, GameObject Screen)> apps = new();
    private readonly TextWriter output;

    public Host(string userData, TextWriter output)
    {
        this.output = output;
        MelonEnvironment.UserDataDirectory = userData;

        // The loader finds the mod through the MelonInfo attribute of its assembly.
        Assembly assembly = Assembly.Load("FlashLightEnhanced");
        MelonInfoAttribute info = assembly.GetCustomAttribute<MelonInfoAttribute>()!;
        Mod = (MelonMod)Activator.CreateInstance(info.SystemType)!;
        Mod.LoggerInstance = new MelonLogger.Instance(info.Name);
        Mod.OnInitializeMelon();

        // The game's phone: its flashlight is switched off and holds a spotlight with vanilla
        // values and a point light beside it.
        Phone phone = new GameObject("Phone").AddComponent<Phone>();
        PlayerSingleton<Phone>.Instance = phone;
        var flashlight = new GameObject("PhoneFlashlight");
        flashlight.transform.SetParent(phone.transform, false);
        flashlight.SetActive(false);
        phone.PhoneFlashlight = flashlight;
        Spotlight = AddLight(flashlight, "Spotlight", LightType.Spot, new Color(1f, .95f, .85f), 1.5f, 20f, 60f);
        OtherLight = AddLight(flashlight, "Glow", LightType.Point, new Color(1f, 1f, 1f), .5f, 2f, 30f);

        // S1API creates each phone app of the mod and gives it a screen 600 units high.
        foreach (Type type in assembly.GetTypes().Where(type => type.IsSubclassOf(typeof(PhoneApp)) && !type.IsAbstract))
        {
            var screen = new GameObject(type.Name);
            screen.AddComponent<RectTransform>().rect = new Rect(0, 0, 300, 600);
            var app = (PhoneApp)Activator.CreateInstance(type)!;
            app.CreateUI(screen);
            apps.Add((app, screen));
        }
    }

    /// <summary>
    /// Runs one command, then lets one second pass and runs a frame. The commands: show; pref
    /// ENTRY VALUE; open; close; type FIELD TEXT; click BUTTON; an empty line only lets the second
    /// pass.
    /// </summary>
    public void Run(string line)
    {
        string[] words = line.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
        string Word(int index) => index < words.Length ? words[index] : "";
        try
        {
            switch (Word(0))
            {
                case "": break;
                case "show": Show(); break;
                // The settings menu sets the entry to a value of the entry's own type.
                case "pref":
                    MelonPreferences_Entry entry = Entry(Word(1));
                    entry.BoxedValue = Convert.ChangeType(Word(2), entry.BoxedValue!.GetType(), CultureInfo.InvariantCulture);
                    break;
                case "open": apps.ForEach(app => app.App.Open()); break;
                case "close": apps.ForEach(app => app.App.PutAway()); break;
                case "type":
                    InputField field = Find<InputField>(Word(1));
                    Focus(field);
                    field.text = Word(2);
                    break;
                case "click":
                    Focus(null);
                    Find<Button>(Word(1)).onClick.Invoke();
                    break;
                default: output.WriteLine("Unknown command: " + line); break;
            }
        }
        catch (Exception exception) when (exception is InvalidOperationException or FormatException)
        {
            output.WriteLine(exception.Message);
        }
        Time.realtimeSinceStartup += 1f;
        Mod.OnLateUpdate();
    }

    /// <summary>
    /// The end of the game: the main scene is unloaded and the mod deinitialised.
    /// </summary>
    public void Stop()
    {
        Mod.OnSceneWasUnloaded(1, "Main");
        Mod.OnDeinitializeMelon();
        ShowSpotlight();
    }

    /// <summary>
    /// The settings menu's entry of that identifier.
    /// </summary>
    public MelonPreferences_Entry Entry(string identifier)
        => MelonPreferences.Categories.SelectMany(category => category.Entries).FirstOrDefault(entry => entry.Identifier == identifier)
            ?? throw new InvalidOperationException("No preference named " + identifier + ".");

    /// <summary>
    /// The component on an app's screen whose object path ends with the given name or path, such
    /// as OutputRow/PlusButton.
    /// </summary>
    public T Find<T>(string path) where T : Component
    {
        foreach (var (_, screen) in apps)
            foreach (T component in screen.GetComponentsInChildren<T>(true))
                if (("/" + PathOf(component.transform)).EndsWith("/" + path)) return component;
        throw new InvalidOperationException($"No {typeof(T).Name} named {path}.");
    }

    private static string PathOf(Transform transform)
        => transform.parent == null ? transform.name : PathOf(transform.parent) + "/" + transform.name;

    private void Focus(InputField? focused)
    {
        foreach (var (_, screen) in apps)
            foreach (InputField field in screen.GetComponentsInChildren<InputField>(true)) field.isFocused = field == focused;
    }

    private void Show()
    {
        ShowSpotlight();
        foreach (MelonPreferences_Category category in MelonPreferences.Categories)
            foreach (MelonPreferences_Entry entry in category.Entries)
                output.WriteLine($"Menu {category.Identifier}.{entry.Identifier}: {Convert.ToString(entry.BoxedValue, CultureInfo.InvariantCulture)}");
        if (apps.Count == 0) return;
        foreach (string field in new[] { "HueInput", "OutputInput", "ProjectionInput", "SpreadInput" })
            output.WriteLine($"Lumen {field}: {Find<InputField>(field).text}");
        output.WriteLine("Lumen EnabledButton: " + Find<Button>("EnabledButton").GetComponentInChildren<Text>().text);
        output.WriteLine("Lumen Status: " + Find<Text>("Status").text);
        output.WriteLine("Lumen ColourPreview: " + Find<Image>("ColourPreview").color);
        output.WriteLine("GameInput.IsTyping: " + GameInput.IsTyping);
    }

    private void ShowSpotlight()
        => output.WriteLine(FormattableString.Invariant(
            $"Spotlight: colour {Spotlight.color}, intensity {Spotlight.intensity}, range {Spotlight.range}, spot angle {Spotlight.spotAngle}"));

    private static Light AddLight(GameObject flashlight, string name, LightType type, Color color, float intensity, float range, float spotAngle)
    {
        var gameObject = new GameObject(name);
        gameObject.transform.SetParent(flashlight.transform, false);
        Light light = gameObject.AddComponent<Light>();
        light.type = type;
        light.color = color;
        light.intensity = intensity;
        light.range = range;
        light.spotAngle = spotAngle;
        return light;
    }
}

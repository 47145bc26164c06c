/*
 * Stand-in for the host game's own classes (global namespace), not the game: the managers and
 * components that ShrinkingCart reads, patches or calls, acting in memory through the engine
 * stand-in, and Game, which does what the game does around them: it creates the managers and the
 * normal C.A.R.T., buys items and loads a level with carts, valuables and truck cart spots.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public enum itemVolume { small, medium, large, cart }

/// <summary>The prefab reference of an item.</summary>
public class PrefabRef
{
    public PrefabRef(GameObject prefab) => Prefab = prefab;

    public GameObject Prefab { get; }
}

/// <summary>An item that can be bought.</summary>
public class Item : ScriptableObject
{
    public string itemName;
    public string itemNameLocalized;
    public int maxAmount;
    public int maxAmountInShop;
    public itemVolume itemVolume;
    public PrefabRef prefab;
}

public class ItemAttributes : MonoBehaviour
{
    public Item item;
    /// <summary>The object's key in StatsManager.item, given when it is spawned for a purchase.</summary>
    public string instanceName;
}

/// <summary>A spot of one volume: in the truck where a bought item is placed, or a marker in a prefab.</summary>
public class ItemVolume : MonoBehaviour
{
    public itemVolume itemVolume;
}

public class ValuableObject : MonoBehaviour
{
}

public class ValuableCubeOfKnowledge : MonoBehaviour
{
}

/// <summary>An object players can grab.</summary>
public class PhysGrabObject : MonoBehaviour
{
    public bool grabbedLocal;
    public float indestructibleTimer;

    public Vector3 centerPoint => transform.position;

    public void OverrideIndestructible(float time) => indestructibleTimer = time;

    public void DestroyPhysGrabObject() => Destroy(gameObject);
}

public class PhysGrabObjectImpactDetector : MonoBehaviour
{
    public float impactDisabledTimer;

    public void ImpactDisable(float time) => impactDisabledTimer = time;
}

/// <summary>A C.A.R.T.: each frame it lists the objects whose center is in its loading zone.</summary>
public class PhysGrabCart : MonoBehaviour
{
    /// <summary>The loading zone; its localScale is the size of the box.</summary>
    [SerializeField] internal Transform inCart;
    private readonly List<PhysGrabObject> itemsInCart = new List<PhysGrabObject>();

    private void Update()
    {
        itemsInCart.Clear();
        foreach (PhysGrabObject grabObject in FindObjectsByType<PhysGrabObject>(FindObjectsSortMode.None))
        {
            Vector3 local = Quaternion.Inverse(inCart.rotation) * (grabObject.centerPoint - inCart.position);
            Vector3 half = inCart.localScale / 2f;
            if (grabObject.gameObject != gameObject && Mathf.Abs(local.x) <= half.x &&
                Mathf.Abs(local.y) <= half.y && Mathf.Abs(local.z) <= half.z)
                itemsInCart.Add(grabObject);
        }
        StateMessages();
    }

    /// <summary>The game's own message while the local player holds the cart.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StateMessages()
    {
        if (GetComponent<PhysGrabObject>().grabbedLocal)
            ItemInfoExtraUI.instance.ItemInfoText($"C.A.R.T. ({itemsInCart.Count} inside)", Color.white);
    }
}

public class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;

    private void Awake() => Instance = this;
}

public class MissionUI : MonoBehaviour
{
    public static MissionUI instance;

    private void Awake() => instance = this;
}

/// <summary>The text shown beside a held item; prints it when it changes.</summary>
public class ItemInfoExtraUI : MonoBehaviour
{
    public static ItemInfoExtraUI instance;
    public string text = string.Empty;

    private void Awake() => instance = this;

    public void ItemInfoText(string message, Color color)
    {
        if (message != text)
            Console.WriteLine($"[Item info] {message}");
        text = message;
    }
}

public class StatsManager : MonoBehaviour
{
    public static StatsManager instance;
    public Dictionary<string, Item> itemDictionary = new Dictionary<string, Item>();
    /// <summary>Every bought object by its instance name.</summary>
    public Dictionary<string, int> item = new Dictionary<string, int>();
    public Dictionary<string, int> itemsPurchased = new Dictionary<string, int>();
    public Dictionary<string, int> itemsPurchasedTotal = new Dictionary<string, int>();

    private void Awake() => instance = this;

    /// <summary>A new run: the purchases of the last one are gone.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RunStartStats()
    {
        item.Clear();
        itemsPurchased.Clear();
        itemsPurchasedTotal.Clear();
    }

    public void ItemRemove(string instanceName) => item.Remove(instanceName);
}

public class PunManager : MonoBehaviour
{
    public static PunManager instance;

    private void Awake() => instance = this;

    /// <summary>Sets one entry of the StatsManager dictionary of that name, for every player.</summary>
    public void UpdateStat(string dictionaryName, string key, int value)
    {
        var dictionary = (Dictionary<string, int>)typeof(StatsManager).GetField(dictionaryName).GetValue(StatsManager.instance);
        dictionary[key] = value;
    }
}

public class ItemManager : MonoBehaviour
{
    public static ItemManager instance;
    public List<Item> purchasedItems = new List<Item>();
    /// <summary>The truck's spots of the current level.</summary>
    public List<ItemVolume> itemVolumes = new List<ItemVolume>();

    private void Awake() => instance = this;

    /// <summary>Lists every purchased item once per amount, for the truck.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetPurchasedItems()
    {
        purchasedItems.Clear();
        foreach (var pair in StatsManager.instance.itemsPurchased)
        {
            if (StatsManager.instance.itemDictionary.TryGetValue(pair.Key, out Item item))
                purchasedItems.AddRange(Enumerable.Repeat(item, pair.Value));
        }
    }
}

public static class SemiFunc
{
    /// <summary>True while a text field (the chat) takes the keys.</summary>
    public static bool textInputActive;
    /// <summary>Every focus text shown, with the player who saw it.</summary>
    public static readonly List<string> FocusTexts = new List<string>();

    public static bool IsMultiplayer() => PhotonNetwork.CurrentRoom != null;
    public static bool IsMasterClientOrSingleplayer() => !IsMultiplayer() || PhotonNetwork.IsMasterClient;
    public static bool IsNotMasterClient() => IsMultiplayer() && !PhotonNetwork.IsMasterClient;
    public static bool RunIsLevel() => LevelGenerator.Instance != null;
    public static bool NoTextInputsActive() => !textInputActive;

    public static void UIFocusText(string message, Color color, Color flashColor, float time)
    {
        string line = $"{PhotonNetwork.LocalPlayer.NickName}: {message}";
        FocusTexts.Add(line);
        Console.WriteLine($"[Focus text] {line}");
    }
}

/// <summary>What the game does around the mod: its managers, the C.A.R.T. item, purchases and levels.</summary>
public static class Game
{
    public const string CartName = "Item Cart Medium";

    /// <summary>Creates the managers and UI and puts the normal C.A.R.T. into the item dictionary.</summary>
    public static void Start()
    {
        var managers = new GameObject("Managers");
        UnityEngine.Object.DontDestroyOnLoad(managers);
        foreach (Type type in new[] { typeof(StatsManager), typeof(PunManager), typeof(ItemManager), typeof(MissionUI), typeof(ItemInfoExtraUI) })
            managers.AddComponent(type);

        var prefabs = new GameObject("Prefabs");
        prefabs.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(prefabs);
        var cart = new Item { name = CartName, itemName = "C.A.R.T.", itemVolume = itemVolume.cart, maxAmount = 10, maxAmountInShop = 2 };
        var prefab = new GameObject(CartName);
        prefab.transform.SetParent(prefabs.transform, false);
        prefab.AddComponent<PhysGrabObject>();
        prefab.AddComponent<PhotonView>();
        prefab.AddComponent<ItemAttributes>().item = cart;
        prefab.AddComponent<PhysGrabCart>().inCart = Child(prefab, "In Cart", new Vector3(0f, 0.5f, 0f), new Vector3(1f, 0.6f, 1.4f));
        Child(prefab, "Cart Mesh", Vector3.zero, Vector3.one).gameObject.AddComponent<MeshRenderer>().sharedMaterials =
            new[] { new Material("_Color", "_BaseColor") };
        Child(prefab, "Item Volume", new Vector3(0f, 0.4f, 0f), Vector3.one).gameObject.AddComponent<ItemVolume>().itemVolume = itemVolume.cart;
        cart.prefab = new PrefabRef(prefab);
        StatsManager.instance.itemDictionary[CartName] = cart;
    }

    private static Transform Child(GameObject parent, string name, Vector3 position, Vector3 scale)
    {
        var child = new GameObject(name).transform;
        child.SetParent(parent.transform, false);
        child.localPosition = position;
        child.localScale = scale;
        return child;
    }

    /// <summary>Buys the item: one more purchase and a new instance name in StatsManager.item.</summary>
    public static string Buy(string itemName)
    {
        StatsManager stats = StatsManager.instance;
        stats.itemsPurchased[itemName] = stats.itemsPurchased.GetValueOrDefault(itemName) + 1;
        stats.itemsPurchasedTotal[itemName] = stats.itemsPurchasedTotal.GetValueOrDefault(itemName) + 1;
        string instanceName = $"{itemName}/{stats.itemsPurchasedTotal[itemName]}";
        stats.item[instanceName] = 0;
        return instanceName;
    }

    /// <summary>
    /// Loads a level: what the last one left is gone, and there are a new LevelGenerator, the truck's
    /// cart spots and the first bought C.A.R.T.s standing in a row.
    /// </summary>
    public static List<PhysGrabCart> LoadLevel(int cartsInLevel, int cartSpots)
    {
        Engine.LoadScene();
        new GameObject("Level Generator").AddComponent<LevelGenerator>();
        ItemManager.instance.itemVolumes.Clear();
        for (int i = 0; i < cartSpots; i++)
        {
            var spot = new GameObject("Cart Spot").AddComponent<ItemVolume>();
            spot.itemVolume = itemVolume.cart;
            spot.transform.position = new Vector3(2f * i, 0f, -20f);
            ItemManager.instance.itemVolumes.Add(spot);
        }
        var carts = new List<PhysGrabCart>();
        GameObject prefab = StatsManager.instance.itemDictionary[CartName].prefab.Prefab;
        foreach (string instanceName in StatsManager.instance.item.Keys.Where(k => k.StartsWith(CartName + "/")).Take(cartsInLevel))
        {
            GameObject cart = UnityEngine.Object.Instantiate(prefab, new Vector3(3f * carts.Count, 0f, 0f), Quaternion.identity, null);
            cart.GetComponent<ItemAttributes>().instanceName = instanceName;
            carts.Add(cart.GetComponent<PhysGrabCart>());
        }
        return carts;
    }

    /// <summary>A valuable with a solid box collider of the given side.</summary>
    public static PhysGrabObject SpawnValuable(string name, Vector3 position, float size, bool cubeOfKnowledge = false)
    {
        var valuable = new GameObject(name);
        valuable.transform.position = position;
        valuable.AddComponent<Rigidbody>();
        valuable.AddComponent<Collider>().size = Vector3.one * size;
        valuable.AddComponent<ValuableObject>();
        valuable.AddComponent<PhysGrabObjectImpactDetector>();
        if (cubeOfKnowledge)
            valuable.AddComponent<ValuableCubeOfKnowledge>();
        return valuable.AddComponent<PhysGrabObject>();
    }
}

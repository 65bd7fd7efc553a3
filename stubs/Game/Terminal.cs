// Stand-in for the ship's terminal: typed text on its screen, keyword nodes, credits, and the parser
// that the plug-in's prefix may answer first.
using System.Runtime.CompilerServices;
using TMPro;
using Unity.Netcode;
using UnityEngine;

public class TerminalNode : ScriptableObject
{
    public string displayText = string.Empty;
    public bool clearPreviousText;
    public bool acceptAnything;
    public bool overrideOptions;
    public bool isConfirmationNode;
    public int buyItemIndex = -1;
    public int buyVehicleIndex = -1;
    public int buyRerouteToMoon = -1;
    public int shipUnlockableID = -1;
    public int creatureFileID = -1;
    public int storyLogFileID = -1;
    public int itemCost;
    public int playSyncedClip = -1;
}

public class TerminalKeyword : ScriptableObject
{
    public string word = string.Empty;
    public TerminalNode specialKeywordResult;
}

public class TerminalNodesList : ScriptableObject
{
    public TerminalKeyword[] allKeywords = new TerminalKeyword[0];
}

public class Terminal : NetworkBehaviour
{
    public TerminalNodesList terminalNodes;
    public TMP_Text screenText;
    public int textAdded;
    public bool terminalInUse;
    public int groupCredits;
    public int numberOfItemsInDropship;
    public TerminalNode currentNode;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public TerminalNode ParsePlayerSentence()
    {
        return null;
    }

    public void LoadNewNode(TerminalNode node)
    {
        currentNode = node;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SyncGroupCreditsClientRpc(int newGroupCredits, int numItemsInShip)
    {
        SendClientRpc(nameof(SyncGroupCreditsClientRpc), newGroupCredits, numItemsInShip);
        groupCredits = newGroupCredits;
        numberOfItemsInDropship = numItemsInShip;
    }
}

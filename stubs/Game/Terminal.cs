// Stand-in for the ship's terminal: the typed text on its screen, the keywords and their nodes, the
// parser that the plug-in's prefix may answer first, the screen (printed, since that is what the
// player reads) and the crew's credits.
using System;
using System.Linq;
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
    public TerminalNode invalidCommandNode;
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

    /// <summary>The player submits what they typed: the parsed node is loaded onto the screen.</summary>
    public void OnSubmit()
    {
        LoadNewNode(ParsePlayerSentence() ?? terminalNodes.invalidCommandNode);
        textAdded = 0;
    }

    /// <summary>Answers the first typed word with the node of the keyword spelled that way.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public TerminalNode ParsePlayerSentence()
    {
        string text = screenText.text;
        string typed = text.Substring(text.Length - Mathf.Clamp(textAdded, 0, text.Length)).Trim();
        string word = typed.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? string.Empty;
        return terminalNodes.allKeywords.FirstOrDefault(k => string.Equals(k.word, word, StringComparison.OrdinalIgnoreCase))?.specialKeywordResult;
    }

    public void LoadNewNode(TerminalNode node)
    {
        currentNode = node;
        screenText.text = node.clearPreviousText ? node.displayText : screenText.text + "\n" + node.displayText;
        foreach (string line in node.displayText.TrimEnd('\n').Split('\n'))
        {
            Console.WriteLine("[Terminal] " + line);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SyncGroupCreditsClientRpc(int newGroupCredits, int numItemsInShip)
    {
        SendClientRpc(nameof(SyncGroupCreditsClientRpc), newGroupCredits, numItemsInShip);
        groupCredits = newGroupCredits;
        numberOfItemsInDropship = numItemsInShip;
    }
}

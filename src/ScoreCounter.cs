/*
 * Shows per-level score digits in up to eight columns, each with a face image, plus a hammer-use
 * count. `_Ready` caches the column images by child name, and `prepareFor` hides the columns above
 * the level count and blanks the rest. `showScore` then reveals the columns up to a level and
 * writes that level's number. `setScore` runs these steps in order from a `ScoreVector`.
 */
using System;
using System.Collections.Generic;
using BlockMerger;
using Godot;

public class ScoreCounter : Control
{
    private HBoxContainer faceRow;
    private HBoxContainer scoreRow;
    private HBoxContainer toolRow;
    private List<TextureRect> faces, scores;
    private TextureRect hammerCounter;

    /// <summary>
    /// Each row needs children named `TextureRect1` through `TextureRect8` for `_Ready` to find.
    /// </summary>
    const int LIMIT = 8;

    public override void _Ready()
    {
        base._Ready();

        this.faceRow = GetNode<HBoxContainer>("FaceRow");
        this.scoreRow = GetNode<HBoxContainer>("ScoreRow");
        this.toolRow = GetNode<HBoxContainer>("ToolRow");

        this.faces = new List<TextureRect>();
        this.scores = new List<TextureRect>();

        for (int i = 0; i < LIMIT; i++)
        {
            faces.Add(faceRow.GetNode<TextureRect>("TextureRect" + (i + 1)));
            scores.Add(scoreRow.GetNode<TextureRect>("TextureRect" + (i + 1)));
        }

        this.hammerCounter = toolRow.GetNode<TextureRect>("TextureRect2");
    }

    /// <summary>
    /// Used columns are made transparent rather than hidden, so they keep their layout slots, and
    /// they start at 0. The tool row stays hidden unless `showToolsUsed` gets a positive count.
    /// </summary>
    public void prepareFor(int maxLevel)
    {
        for (int i = 0; i < LIMIT; i++)
        {
            if (i < maxLevel)
            {
                faces[i].Visible          = true;
                faces[i].Modulate         = Colors.Transparent;
                scores[i].Visible         = true;
                scores[i].Modulate        = Colors.Transparent;
                scores[i].Texture         = numTex(0);
            }
            else
            {
                faces[i].Visible          = false;
                scores[i].Visible         = false;
            }
        }
        toolRow.Visible = false;
    }

    /// <summary>
    /// `blockLevel` is 1-based: level 3 lights faces 0 to 2 and writes the score into column 2. A
    /// score column is turned white only while still transparent, so an earlier gold tint survives.
    /// </summary>
    public void showScore(int blockLevel, int score, int golden)
    {
        if (blockLevel > faces.Count || blockLevel <= 0)
        {
            return;
        }

        for (int i = 0; i <blockLevel; i++)
        {
            faces[i].Modulate = Colors.White;
            if (scores[i].Modulate == Colors.Transparent)
            {
                scores[i].Modulate = Colors.White;
            }
        }

        scores[blockLevel-1].Texture = numTex(score);
        if (golden > 0)
        {
            scores[blockLevel-1].Modulate = Colors.Gold;
        }
    }

    public void showToolsUsed(int hammersUsed)
    {
        if (hammersUsed > 0)
        {
            this.toolRow.Visible = true;
            this.hammerCounter.Texture = numTex(hammersUsed);
        }
    }

    public void setScore(ScoreGameList.ScoreVector scoreVector)
    {
        prepareFor(scoreVector.highestValue);
        foreach (KeyValuePair<int, int> valueKeyPair in scoreVector.values)
        {
            if (valueKeyPair.Key >= 1)
            {
                // `TryGetValue` leaves `goldenValue` at 0 when the level has no gold entry.
                scoreVector.goldValues.TryGetValue(valueKeyPair.Key, out int goldenValue);
                showScore(valueKeyPair.Key, valueKeyPair.Value, goldenValue);
            }
        }

        // `values` must contain key -2, which holds the hammer count; the loop above skips keys
        // below 1.
        showToolsUsed(scoreVector.values[-2]);
    }

    public static Texture numTex(int number)
    {
        // Clamps to 0 through 10, so 15 shows the "10" image and -3 shows "0".
        number = Math.Max(0, Math.Min(10, number));
        return GD.Load<Texture>("gfx/menu/numbers" + number + ".png");
    }
}

/*
 * Shows a number as up to six digit images, with the ones digit in the first slot. It keeps the
 * last shown value so `addScore` can accumulate. Every overload ends in `showScore(int, Color)`,
 * which also tints the whole popup.
 */
using System;
using System.Collections.Generic;
using BlockMerger;
using Godot;

public class ScorePopup : Control
{
    private HBoxContainer scoreRow;
    private TextureRect plus, minus;
    private List<TextureRect> scores;
    private int scoreShowing;

    private const int LIMIT = 6;

    public override void _Ready()
    {
        this.scoreRow = GetNode<HBoxContainer>("ScoreRow");
        this.plus = GetNode<TextureRect>("ScoreRow/PlusRect");
        this.minus = GetNode<TextureRect>("ScoreRow/MinusRect");

        this.scores = new List<TextureRect>();

        for (int i = 0; i < LIMIT; i++)
        {
            scores.Add(scoreRow.GetNode<TextureRect>("TextureRect" + (i + 1)));
        }
    }

    /// <summary>
    /// A negative sign shows minus, a positive one shows plus, and zero hides both.
    /// </summary>
    public void showSign(int sign)
    {
        if (sign < 0)
        {
            this.minus.Visible = true;
            this.plus.Visible = false;
            return;
        }

        if (sign > 0)
        {
            this.minus.Visible = false;
            this.plus.Visible = true;
            return;
        }

        this.minus.Visible = false;
        this.plus.Visible = false;
    }

    public void addScore(int scoreToAdd)
    {
        showScore(scoreShowing + scoreToAdd);
    }

    public void showScore(ScoreGameList.ScoreVector scoreVector)
    {
        showScore(scoreVector.rawScore);
    }

    public void showScore(int score, TileBlock originator = null)
    {
        var tint = Colors.White;
        if (originator != null)
        {
            // The tint is halfway between white and the originating block's color.
            tint = Colors.White.LinearInterpolate(originator.getColor(false), 0.5f);
        }

        showScore(score, tint);
    }

    public void showScore(int score, Color tint)
    {
        this.scoreShowing = score;
        this.Modulate = tint;

        // `Log10` sets how many digits show: for 345 it is about 2.54, so slots 0 to 2 get 5, 4
        // and 3. `Log10(0)` is negative infinity, hence the separate zero case. A negative score
        // gives NaN and leaves every slot hidden. Above six digits, only the lowest six show.
        var logScore = Math.Log10(score);

        for (int i = 0; i < LIMIT; i++)
        {
            if (score == 0 && i == 0)
            {
                scores[0].Texture = ScoreCounter.numTex(0);
                scores[0].Visible = true;
            }
            else if (i <= logScore)
            {
                var digit = (int) (score / Math.Pow(10, i)) % 10;
                scores[i].Texture = ScoreCounter.numTex(digit);
                scores[i].Visible = true;
            }
            else
            {
                scores[i].Visible = false;
            }
        }
    }

    public void center(Vector2 point)
    {
        this.RectPosition = point;
    }
}

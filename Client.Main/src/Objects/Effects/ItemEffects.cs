/*
 * Defines the base for item-attached effects and a static queue that can defer their ticks and
 * renders. Between BeginUpdate/EndUpdate or BeginDraw/EndDraw, Update and Draw only collect
 * effects, and the outermost End runs them in call order. Begin/End pairs nest by counter, so only
 * the outermost pair clears and flushes. Outside any bracket, calls run at once.
 */
namespace Client.Main.Objects.Effects;

using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

public abstract class ItemEffect : IDisposable
{
    public ModelObject Owner { get; internal set; } = null!;
    protected bool IsDisposed { get; private set; }
    protected static GraphicsDevice GraphicsDevice => MuGame.Instance.GraphicsDevice;

    internal abstract void TickEffect(GameTime gameTime);

    internal abstract void RenderEffect();

    public virtual void Dispose()
    {
        IsDisposed = true;
        GC.SuppressFinalize(this);
    }
}

internal static class ItemEffectSystem
{
    private static readonly List<ItemEffect> s_updates = new(320);
    private static readonly List<ItemEffect> s_draws = new(320);
    private static int s_updateDepth;
    private static int s_drawDepth;

    internal static void BeginUpdate()
    {
        // Only the outermost Begin clears; Begin, Begin, End, End flushes once at the final End.
        if (s_updateDepth++ == 0)
        {
            s_updates.Clear();
        }
    }

    internal static void EndUpdate(GameTime gameTime)
    {
        // An inner End only lowers the depth and leaves the queue for the outer End.
        if (--s_updateDepth > 0)
        {
            return;
        }

        try
        {
            for (int i = 0; i < s_updates.Count; i++)
            {
                s_updates[i].TickEffect(gameTime);
            }
        }
        finally
        {
            // Cleared in finally, so the list never holds effects past the bracket, even when a
            // tick throws.
            s_updates.Clear();
        }
    }

    internal static void BeginDraw()
    {
        if (s_drawDepth++ == 0)
        {
            s_draws.Clear();
        }
    }

    internal static void EndDraw()
    {
        if (--s_drawDepth > 0)
        {
            return;
        }

        try
        {
            for (int i = 0; i < s_draws.Count; i++)
            {
                s_draws[i].RenderEffect();
            }
        }
        finally
        {
            // Same cleanup as EndUpdate: a throwing render still leaves the list empty.
            s_draws.Clear();
        }
    }

    internal static void Update(ItemEffect effect, GameTime gameTime)
    {
        if (s_updateDepth > 0)
        {
            s_updates.Add(effect);
        }
        else
        {
            effect.TickEffect(gameTime);
        }
    }

    internal static void Draw(ItemEffect effect)
    {
        if (s_drawDepth > 0)
        {
            s_draws.Add(effect);
            return;
        }

        effect.RenderEffect();
        var device = MuGame.Instance.GraphicsDevice;
        // The immediate path closes the shared world batches of both effect types right after
        // rendering.
        ItemLinkEffect.EndWorldBatch(device);
        FullSetAuraEffect.EndWorldBatch(device);
    }
}

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Client.Main.Helpers
{
    /// <summary>
    /// Begins a sprite batch for a block of drawing and ends it on dispose. Scopes nest: an inner
    /// scope ends the outer batch, begins its own, and on dispose begins the outer one again with
    /// its settings.
    /// </summary>
    public sealed class SpriteBatchScope : IDisposable
    {
        private static readonly Stack<SpriteBatchScope> Active = new();

        private readonly SpriteBatch _spriteBatch;
        private readonly SpriteSortMode _sortMode;
        private readonly BlendState _blendState;
        private readonly SamplerState _samplerState;
        private readonly DepthStencilState _depthStencilState;
        private readonly RasterizerState _rasterizerState;
        private readonly Effect _effect;
        private readonly Matrix? _transformMatrix;
        private bool _disposed;

        public SpriteBatchScope(SpriteBatch spriteBatch, SpriteSortMode sortMode = SpriteSortMode.Deferred,
            BlendState blendState = null, SamplerState samplerState = null, DepthStencilState depthStencilState = null,
            RasterizerState rasterizerState = null, Effect effect = null, Matrix? transformMatrix = null)
        {
            _spriteBatch = spriteBatch;
            _sortMode = sortMode;
            _blendState = blendState;
            _samplerState = samplerState;
            _depthStencilState = depthStencilState;
            _rasterizerState = rasterizerState;
            _effect = effect;
            _transformMatrix = transformMatrix;

            if (Active.TryPeek(out var outer))
                outer._spriteBatch.End();
            Active.Push(this);
            Begin();
        }

        /// <summary>Whether a scope's batch is running now.</summary>
        public static bool BatchIsBegun => Active.Count > 0;

        /// <summary>Forgets every open scope (their batches must already be ended), e.g. before full-screen passes.</summary>
        public static void ForceReset() => Active.Clear();

        private void Begin() => _spriteBatch.Begin(_sortMode, _blendState, _samplerState, _depthStencilState, _rasterizerState, _effect, _transformMatrix);

        public void Dispose()
        {
            if (_disposed)
                return;
            _disposed = true;

            if (!Active.TryPeek(out var top) || top != this)
                return;
            Active.Pop();
            _spriteBatch.End();
            if (Active.TryPeek(out var outer))
                outer.Begin();
        }
    }
}

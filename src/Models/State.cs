/*
 * The OAuth state sent with a sign-in request: a new random id each time.
 */
using System;

namespace Cymevex.Norravan.Plugins.Optimizely.Models
{
    public class State
    {
        private State(string id) { Id = id; }

        public string Id { get; }

        public static State Create(ApplicationDetails applicationDetails) => new State(Guid.NewGuid().ToString("N"));
    }
}

/*
 * Pairs a plant handle with the commands that make up one test.
 */
using System.Collections.Generic;

namespace GarlaVia.Habitat
{
    public class TestDescription
    {
        public string PlantHandle { get; set; }
        public IList<TestCommand> Commands { get; set; }
    }
}

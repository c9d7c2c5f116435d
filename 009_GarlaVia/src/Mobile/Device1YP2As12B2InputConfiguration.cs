using System;

namespace GarlaVia.Mobile
{
    /// <summary>
    /// A 1YP2 push-button device used as an input of a 12B2: its slot (0 to 7) and, for each of its
    /// two buttons, the 12B2 channel it drives, the function and the function time (0 to 99, sent as
    /// BCD).
    /// </summary>
    public class Device1YP2As12B2InputConfiguration
    {
        public int Index { get; set; }
        public Button Button1 { get; set; } = new Button();
        public Button Button2 { get; set; } = new Button();

        public void Validate()
        {
            if (Index < 0 || Index > 7)
            {
                throw new ApplicationException($"Index has to be between 0 and 7. Index={Index}.");
            }

            foreach (var button in new[] { Button1, Button2 })
            {
                if (button == null || button.FunctionTime < 0 || button.FunctionTime > 99)
                {
                    throw new ApplicationException($"Function time has to be between 0 and 99. Configuration={this}.");
                }
            }
        }

        public override string ToString()
        {
            return $"[Index={Index}, Button1={Button1}, Button2={Button2}]";
        }

        public class Button
        {
            public Channel12B2 Channel { get; set; }
            public Device12B2Function Function { get; set; }
            public int FunctionTime { get; set; }

            public override string ToString()
            {
                return $"[Channel={Channel}, Function={Function}, FunctionTime={FunctionTime}]";
            }
        }
    }
}

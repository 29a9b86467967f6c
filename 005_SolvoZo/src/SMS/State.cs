/*
 * Holds one mutable integer counter that starts at zero.
 */
namespace SolvoZo.SMS {
  class State {
    public int Counter { get; set; } = 0;
  }
}

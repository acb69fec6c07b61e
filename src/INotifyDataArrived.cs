/*
 * Declares one event, DataArrived, using the plain EventHandler signature with no payload.
 */
namespace UwView.Core;

public interface INotifyDataArrived {
    event System.EventHandler DataArrived;
}

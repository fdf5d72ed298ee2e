/*
 * Declares the subject side, where observers attach and detach, paired with IObserver.Update.
 */
namespace dalviNo.Interfaces;
public interface ISubject
{
    void Attach(IObserver observer);
    void Detach(IObserver observer);
}

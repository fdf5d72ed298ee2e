/*
 * Declares the observer side of the pattern; Update receives the ISubject that changed.
 */
namespace dalviNo.Interfaces;
public interface IObserver
{
    void Update(ISubject sender);
}

using UnityEngine;
using VehicleDynamics.AGX;

namespace VehicleDynamics.ComponentBasedModel
{
    // Une los componentes del vehículo: inyecta las dependencias e inicializa el tren de potencia
    public class VehicleContainer : MonoBehaviour, IContainer
    {
        public T GetVehicleComponent<T>()
        {
            // Searches this GameObject only; gives null when nothing matches.
            return GetComponent<T>();
        }

        private void Start()
        {
            foreach (var driveTrain in GetComponents<DriveTrainController>())
            {
                // Injected before initialization, so Initialize can use the dependencies.
                driveTrain.InjectDependencies(this);
                driveTrain.GetInitialized<DriveTrainController>();
            }
        }
    }
}

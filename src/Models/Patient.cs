/*
 * Data model for a patient: a numeric ID plus the Pat text.
 */
namespace DPMService.Models
{
    public class Patient
    {
        public int ID { get; set; }
        public string Pat { get; set; }
    }
}

/*
 * Holds three flags telling whether a run destroyed routing, externalinfo or dontdropskey data;
 * all start false.
 */
namespace mp.wiz
{
    public class run_result
    {
        public bool routing_destroyed;
        public bool externalinfo_destroyed;
        public bool dontdropskey_destroyed;

        public run_result()
        {
            routing_destroyed = externalinfo_destroyed = dontdropskey_destroyed = false;
        }

        /// <summary>
        /// Combines two results field by field with OR into a new instance, so a destroyed flag
        /// survives merging; neither operand may be null.
        /// </summary>
        public static run_result operator |(run_result r1, run_result r2)
        {
            return new run_result 
            { dontdropskey_destroyed=r1.dontdropskey_destroyed|r2.dontdropskey_destroyed,
               routing_destroyed=r1.routing_destroyed|r2.routing_destroyed,
               externalinfo_destroyed=r1.externalinfo_destroyed|r2.externalinfo_destroyed
            };
        }
    }
}

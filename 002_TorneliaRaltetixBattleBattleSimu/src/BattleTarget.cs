using System;
using System.Collections.Generic;

namespace Tornelia.Raltetix.Battle.BattleSimulator
{
    public class BattleTarget
    {
        public enum Enum
        {
            none,
            self,
            enemy,
            all_enemies,
            friend_boss, // current targetting, only first in array (if array has longer)
            friend_minions, // current targetting, all let than first in array
            friend_lowhpp // friend with lowest hpp, and returns [friend ]
        }

        public static Enum parse(string s) {
		    if(s == "none") return Enum.none;
		    if(s == "self") return Enum.self;
            if (s == "enemy") return Enum.enemy;
            if (s == "all_enemies") return Enum.all_enemies;
            if (s == "friend_boss") return Enum.friend_boss;
            if (s == "friend_minions") return Enum.friend_minions;
            if (s == "friend_lowhpp") return Enum.friend_lowhpp;
            return Enum.none;
	    }

        public static List<Fighter> getTargets(BattleTarget.Enum target, Fighter me, List<Fighter> my_team, List<Fighter> other_team, bool only_alive = true, int force_position = 0) {
		    List<Fighter> result = new List<Fighter>();

		    switch(target) {
                case Enum.self:
			    {
				    // actually current target
				    result.Add(me);
				    break;
			    }
                case Enum.enemy:
                case Enum.all_enemies:
			    {
				    Fighter first_enemy = null;

				    foreach(Fighter f in other_team) {
					    if(!only_alive || !f.isDead()) {
						    // if-dead skills (like ressurect), do not require only_alive targets
						    if(first_enemy == null) {
							    first_enemy = f; // fallback target if no other matches
						    }
						    if(target == Enum.all_enemies) {
							    result.Add(f);
						    } else if(force_position > 0) {
							    if(f.getPosition() == force_position) {
								    result.Add(f);
							    }
						    }
					    }
				    }

				    if(result.Count == 0 && first_enemy != null) {
					    result.Add(first_enemy);
				    }

                    break;
			    }
                case Enum.friend_boss:
			    {
				    // first player's fighter
				    foreach(Fighter f in my_team) {
					    if(!only_alive || !f.isDead()) {
						    if(f.getPosition() == 1) {
							    result.Add(f);
							    break;
						    }
					    }
				    }
				    break;
			    }
                case Enum.friend_minions:
			    {
				    // all position that is not 1
				    foreach(Fighter f in my_team) {
					    if(!only_alive || !f.isDead()) {
						    if(f.getPosition() != 1) {
							    result.Add(f);
						    }
					    }
				    }
				    break;
			    }
                case Enum.friend_lowhpp:
			    {
                    // find the minimum hpp friend (excluding myself)
				    int min_hpp = 0;
				    Fighter loweset_hpp_friend = null;
				    foreach(Fighter f in my_team) {
					    if(!only_alive || !f.isDead()) {
						    if(f != me) {
							    // should not include myself
							    if(loweset_hpp_friend == null || f.getHpp() < min_hpp) {
								    loweset_hpp_friend = f; 
								    min_hpp = f.getHpp();
							    }
						    }
					    }
				    }

				    // add the friend if found and not full hp
				    if(loweset_hpp_friend != null && loweset_hpp_friend.getHpp() < 100) {
					    result.Add(loweset_hpp_friend);
				    }
				    break;
			    }
            }
            return result;
	    }
    }
}

spr_p

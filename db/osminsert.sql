-- Tables that -osminsert reads and writes. Load into an existing database:
--   mariadb DATABASE < db/osminsert.sql
-- Degrees are stored as integer microdegrees (47.123456 -> 47123456).

CREATE TABLE IF NOT EXISTS objects (
  object_id INT UNSIGNED NOT NULL AUTO_INCREMENT,
  kind_id TINYINT UNSIGNED NOT NULL,        -- 1 point, 2 polyline, 3 polygon
  mp_type INT UNSIGNED NOT NULL,            -- Type extra (0x...) as a number, 0 when absent
  min_pos_lat INT NOT NULL,
  min_pos_lon INT NOT NULL,
  max_pos_lat INT NOT NULL,
  max_pos_lon INT NOT NULL,
  mbr GEOMETRY NOT NULL,                    -- LINESTRING(min_lat min_lon,max_lat max_lon)
  country_id TINYINT UNSIGNED NOT NULL,
  turn INT NOT NULL,
  osmid BIGINT NOT NULL,                    -- OSM id*10 + element/kind digit
  PRIMARY KEY (object_id),
  KEY country_osmid (country_id, osmid)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

-- Which extras are stored, per kind (1 point, 2 polyline, 3 polygon).
CREATE TABLE IF NOT EXISTS propkeys (
  propkey_id INT UNSIGNED NOT NULL AUTO_INCREMENT,
  kind_id TINYINT UNSIGNED NOT NULL,
  `key` VARCHAR(64) NOT NULL,
  PRIMARY KEY (propkey_id),
  UNIQUE KEY kind_key (kind_id, `key`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS props (
  object_id INT UNSIGNED NOT NULL,
  propkey_id INT UNSIGNED NOT NULL,
  `value` TEXT NOT NULL,                    -- cut to -maxextrasize characters
  KEY object_id (object_id)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

-- Vertices of polylines and polygons: element is the contour (from 0), order the vertex in it.
CREATE TABLE IF NOT EXISTS nodes (
  object_id INT UNSIGNED NOT NULL,
  element INT NOT NULL,
  `order` INT NOT NULL,
  pos_lat INT NOT NULL,
  pos_lon INT NOT NULL,
  PRIMARY KEY (object_id, element, `order`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;
